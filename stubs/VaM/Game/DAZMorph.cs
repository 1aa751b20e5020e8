// Stand-in for VaM's DAZMorph (one morph of a person's morph bank): its metadata read from the .vmi JSON,
// its load state and its value, exposed as a JSONStorableFloat.
using SimpleJSON;

public partial class DAZMorph
{
    public DAZMorphBank morphBank;
    public DAZMorphSubBank morphSubBank;
    public JSONStorableFloat jsonFloat;

    public string uid;
    public string morphName;
    public string displayName;
    public string region;
    public string group;
    public float min;
    public float max = 1f;
    public int numDeltas;
    public bool isPoseControl;
    public bool hasMorphValueFormulas;
    public bool hasMCMFormulas;
    public JSONArray formulas;

    public bool visible;
    public bool disable;
    public bool favorite;
    public bool isRuntime;
    public bool isTransient;
    public bool isDemandLoaded;
    public bool isDemandActivated;
    public bool isInPackage;
    public string packageUid;
    public string packageLicense;
    public bool isLatestVersion = true;
    public string version;
    public string metaLoadPath;
    public string deltasLoadPath;
    public float startValue;

    private float _morphValue;

    public string resolvedDisplayName { get { return string.IsNullOrEmpty(displayName) ? morphName : displayName; } }
    public string lowerCaseResolvedDisplayName { get { string d = resolvedDisplayName; return d == null ? null : d.ToLowerInvariant(); } }
    public string resolvedRegionName { get { return string.IsNullOrEmpty(region) ? group : region; } }
    public bool active { get { return _morphValue != startValue; } }

    public float morphValue
    {
        get { return _morphValue; }
        set { _morphValue = value; if (jsonFloat != null) jsonFloat.val = value; }
    }

    public void LoadMetaFromJSON(JSONNode meta)
    {
        morphName = Text(meta, "id");
        displayName = Text(meta, "displayName");
        group = Text(meta, "group");
        region = Text(meta, "region");
        if (!string.IsNullOrEmpty(Text(meta, "min"))) min = meta["min"].AsFloat;
        if (!string.IsNullOrEmpty(Text(meta, "max"))) max = meta["max"].AsFloat;
        int.TryParse(Text(meta, "numDeltas"), out numDeltas);
        isPoseControl = Text(meta, "isPoseControl") == "true";
        formulas = meta["formulas"] as JSONArray;
        hasMorphValueFormulas = formulas != null && formulas.Count > 0;
    }

    private static string Text(JSONNode node, string key)
    {
        JSONNode n = node[key];
        return n == null ? null : n.Value;
    }

    public void Init()
    {
        if (jsonFloat != null) return;
        jsonFloat = new JSONStorableFloat(resolvedDisplayName, startValue, v => _morphValue = v, min, max);
        _morphValue = startValue;
    }
}
