// Stand-in for VaM's DAZMorphBank, loading side: at Awake every .vmi under the bank's autoImportFolder
// (in packages, then loose) becomes a live DAZMorph, its deltas being the .vmb beside it; a package's
// morphs are demand-loaded unless its meta.json asks to preload morphs.
using System.Collections.Generic;
using MVR.FileManagement;
using SimpleJSON;
using UnityEngine;

public partial class DAZMorphBank
{
    protected readonly Dictionary<string, DAZMorphSubBank> subBanks = new Dictionary<string, DAZMorphSubBank>();

    protected void Awake()
    {
        RefreshPackageMorphs();
        RefreshRuntimeMorphs();
    }

    public bool RefreshPackageMorphs()
    {
        var found = new List<FileEntry>();
        FileManager.FindVarFilesRegex(autoImportFolder, @"\.vmi$", found);
        var preloads = new Dictionary<VarPackage, bool>();
        bool added = false;
        foreach (FileEntry fe in found)
        {
            VarPackage package = ((VarFileEntry)fe).Package;
            bool preload;
            if (!preloads.TryGetValue(package, out preload)) preloads[package] = preload = PreloadsMorphs(package);
            added |= LoadMorph(fe, !preload);
        }
        return added;
    }

    public bool RefreshRuntimeMorphs()
    {
        var found = new List<FileEntry>();
        FileManager.FindAllFilesRegex(autoImportFolder, @"\.vmi$", found);
        bool added = false;
        foreach (FileEntry fe in found) if (!(fe is VarFileEntry)) added |= LoadMorph(fe, false);
        return added;
    }

    private static bool PreloadsMorphs(VarPackage package)
    {
        string text = FileManager.ReadAllText(package.Uid + ":/meta.json");
        JSONNode options = string.IsNullOrEmpty(text) ? null : JSON.Parse(text)["customOptions"];
        return options != null && options["preloadMorphs"] != null && options["preloadMorphs"].AsBool;
    }

    protected DAZMorph DemandActivateMorph(DAZMorph dm)
    {
        if (!dm.isDemandLoaded || dm.isDemandActivated) return dm;
        dm.Init();
        dm.isDemandActivated = demandActivatedMorphsDirty = true;
        _unactivatedMorphs.Remove(dm);
        if (!_morphs.Contains(dm)) _morphs.Add(dm);
        return dm;
    }

    // The morph's sub bank: one a morph group, as a child of the bank.
    protected DAZMorphSubBank SubBank(string group)
    {
        DAZMorphSubBank sub;
        if (!subBanks.TryGetValue(group ?? string.Empty, out sub))
        {
            var go = new GameObject(group);
            go.transform.SetParent(transform, false);
            subBanks[group ?? string.Empty] = sub = go.AddComponent<DAZMorphSubBank>();
        }
        return sub;
    }

    private bool LoadMorph(FileEntry fe, bool demandLoaded)
    {
        string deltas = fe.Uid.Substring(0, fe.Uid.Length - 4) + ".vmb";
        if (_morphsByUid.ContainsKey(fe.Uid) || !FileManager.FileExists(deltas)) return false;
        string text = FileManager.ReadAllText(fe);
        if (string.IsNullOrEmpty(text)) return false;
        var dm = new DAZMorph();
        dm.morphBank = this;
        dm.LoadMetaFromJSON(JSON.Parse(text));
        dm.visible = true;
        dm.isRuntime = true;
        dm.isDemandLoaded = demandLoaded;
        var ve = fe as VarFileEntry;
        dm.isInPackage = ve != null;
        if (ve != null)
        {
            dm.packageUid = ve.Package.Uid;
            dm.packageLicense = ve.Package.LicenseType;
            dm.isLatestVersion = ve.Package.isNewestEnabledVersion;
            dm.version = "v" + ve.Package.Version;
        }
        dm.metaLoadPath = fe.Path;
        dm.deltasLoadPath = deltas;
        dm.uid = fe.Uid;
        if (!AddMorphUsingSubBanks(dm)) return false;
        dm.morphSubBank.Add(dm);
        (demandLoaded ? _unactivatedMorphs : _morphs).Add(dm);
        _morphsByUid[dm.uid] = dm;
        if (!string.IsNullOrEmpty(dm.morphName) && !_morphsByName.ContainsKey(dm.morphName)) _morphsByName[dm.morphName] = dm;
        if (!_morphsByDisplayName.ContainsKey(dm.resolvedDisplayName)) _morphsByDisplayName[dm.resolvedDisplayName] = dm;
        if (!string.IsNullOrEmpty(dm.morphName)) _morphToRegionName[dm.morphName] = dm.resolvedRegionName;
        return true;
    }
}

public partial class DAZMorphSubBank
{
    public void Add(DAZMorph dm)
    {
        if (!string.IsNullOrEmpty(dm.morphName)) _morphsByName[dm.morphName] = dm;
        _morphsByUid[dm.uid] = dm;
        _combinedMorphs.Add(dm);
        _addedPackage = _addedRuntime = false;
    }
}
