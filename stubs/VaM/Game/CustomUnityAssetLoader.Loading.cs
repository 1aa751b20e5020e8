// Stand-in for VaM's asset bundle loading (CustomUnityAssetLoader): restoring its assetUrl holds the
// simulation back while the bundle is read on the next frame, then runs DoLoadedCallbacks.
using System;
using System.Collections;
using MVR.FileManagement;
using SimpleJSON;
using UnityEngine;

public partial class CustomUnityAssetLoader
{
    public string assetUrl;
    public byte[] bundle;

    public override void RestoreFromJSON(JSONClass jc, bool restorePhysical = true, bool restoreAppearance = true, JSONArray presetAtoms = null, bool setMissingToDefault = true)
    {
        base.RestoreFromJSON(jc, restorePhysical, restoreAppearance, presetAtoms, setMissingToDefault);
        JSONNode url = jc["assetUrl"];
        assetUrl = url != null ? url.Value : null;
        if (!string.IsNullOrEmpty(assetUrl)) StartCoroutine(LoadBundle());
    }

    protected IEnumerator LoadBundle()
    {
        var flag = new AsyncFlag("asset " + assetUrl);
        if (SuperController.singleton != null) SuperController.singleton.ResetSimulation(flag);
        yield return null;
        try
        {
            bundle = FileManager.ReadAllBytes(assetUrl);
            DoLoadedCallbacks();
        }
        catch (Exception e)
        {
            Debug.LogError("Error loading asset bundle " + assetUrl + ": " + e.Message);
        }
        flag.Raise();
    }
}
