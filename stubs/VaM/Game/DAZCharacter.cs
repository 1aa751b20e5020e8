// Stand-in for VaM's DAZCharacter (a person's base body) and DAZSkinV2 (its skin): the gender and the
// skin that worn items follow.
using UnityEngine;

public partial class DAZCharacter : MonoBehaviour
{
    public bool isMale;
    public DAZSkinV2 skin;
}

public partial class DAZSkinV2 : MonoBehaviour
{
}
