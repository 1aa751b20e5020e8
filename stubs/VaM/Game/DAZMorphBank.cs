// Stand-in for VaM's DAZMorphBank and DAZMorphSubBank (a person's morphs, indexed by name, uid and display
// name): lookups on the indexes (a demand-loaded morph is activated when looked up) and the add that
// registers a morph; the loading from the bank's autoImportFolder is DAZMorphBank.Loading.cs.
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
        return morphName != null && _morphsByName.TryGetValue(morphName, out m) ? DemandActivateMorph(m) : null;
    }

    public DAZMorph GetMorphByUid(string uid)
    {
        DAZMorph m;
        return uid != null && _morphsByUid.TryGetValue(uid, out m) ? DemandActivateMorph(m) : null;
    }

    public DAZMorph GetMorphByDisplayName(string morphDisplayName)
    {
        DAZMorph m;
        return morphDisplayName != null && _morphsByDisplayName.TryGetValue(morphDisplayName, out m) ? DemandActivateMorph(m) : null;
    }

    // Checks the morph and hands it to its group's sub bank, loading the base morphs its formulas drive;
    // the caller registers it in the bank.
    public bool AddMorphUsingSubBanks(DAZMorph dm)
    {
        if (dm == null || dm.numDeltas <= 0 && !dm.hasMorphValueFormulas || dm.min > dm.max) return false;
        dm.morphBank = this;
        dm.morphSubBank = SubBank(dm.group);
        dm.Init();
        for (int i = 0; dm.formulas != null && i < dm.formulas.Count; i++)
            if (dm.formulas[i]["targetType"]?.Value == "MorphValue") GetMorph(dm.formulas[i]["target"]?.Value);
        return true;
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
