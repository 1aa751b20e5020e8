// Stand-in for VaM's DAZDynamicItem, DAZClothingItem and DAZHairGroup (a clothing or hair item a person
// can wear): the item's identity and catalog metadata, and whether it is worn.
using UnityEngine;

public partial class DAZDynamicItem : JSONStorable
{
    public enum Gender { Neutral, FEMALE, MALE }

    public Gender gender;
    public string uid;
    public string backupId;
    public string internalUid;
    public string displayName;
    public string creatorName;
    public string packageUid;
    public string packageLicense;
    public bool isLatestVersion = true;
    public string version;
    public string[] tags;
    public bool isRealItem = true;
    public bool active;
    public Transform UIbucket;
    public DAZSkinV2 skin;
    public bool isDynamicRuntimeLoaded;
    public string dynamicRuntimeLoadPath;
}

public partial class DAZClothingItem : DAZDynamicItem
{
}

public partial class DAZHairGroup : DAZDynamicItem
{
}
