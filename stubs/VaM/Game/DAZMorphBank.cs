// Stand-in for VaM's DAZMorphBank and DAZMorphSubBank (a person's morphs, indexed by name, uid and display
// name): lookups on the indexes and the add that registers a morph; the mass loading from the
// bank's autoImportFolder is another area's file.
using System.Collections.Generic;
using UnityEngine;

public partial class DAZMorphBank : MonoBehaviour
{
    public string autoImportFolder;

    protected List<DAZMorph> _morphs = new List<DAZMorph>();
    protected List<DAZMorph> _unactivatedMorphs = new List<DAZMorph>();
    protected Dictionary<string, DAZMorph> _morphsByName = new Dictionary<string, DAZMorph>();
    protected Dictionary<string, DAZMorph> _morphsByUid = new Dictionary<string, DAZMorph>();
    protected Dictionary<string, DAZMorph> _morphsByDisplayName = new Dictionary<string, DAZMorph>();
    protected Dictionary<string, string> _morphToRegionName = new Dictionary<string, string>();
    protected bool demandActivatedMorphsDirty;

    public List<DAZMorph> morphs { get { return _morphs; } }

    public DAZMorph GetMorph(string morphName)
    {
        DAZMorph m;
        return morphName != null && _morphsByName.TryGetValue(morphName, out m) ? m : null;
    }

    public DAZMorph GetMorphByUid(string uid)
    {
        DAZMorph m;
        return uid != null && _morphsByUid.TryGetValue(uid, out m) ? m : null;
    }

    public DAZMorph GetMorphByDisplayName(string morphDisplayName)
    {
        DAZMorph m;
        return morphDisplayName != null && _morphsByDisplayName.TryGetValue(morphDisplayName, out m) ? m : null;
    }

    // Checks the morph and hands it to its region's sub bank; the caller registers it in the bank.
    public bool AddMorphUsingSubBanks(DAZMorph dm)
    {
        if (dm == null || dm.numDeltas <= 0 && !dm.hasMorphValueFormulas || dm.min > dm.max) return false;
        dm.morphBank = this;
        dm.Init();
        return true;
    }

    public bool RefreshPackageMorphs()
    {
        return false;
    }

    public bool RefreshRuntimeMorphs()
    {
        return false;
    }
}

public partial class DAZMorphSubBank : MonoBehaviour
{
    protected Dictionary<string, DAZMorph> _morphsByName = new Dictionary<string, DAZMorph>();
    protected Dictionary<string, DAZMorph> _morphsByUid = new Dictionary<string, DAZMorph>();
    protected List<DAZMorph> _combinedMorphs = new List<DAZMorph>();
    protected bool _addedPackage;
    protected bool _addedRuntime;
}
