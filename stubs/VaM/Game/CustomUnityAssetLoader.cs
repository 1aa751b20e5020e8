// Stand-in for VaM's CustomUnityAssetLoader (an atom's asset bundle loader): the callbacks it runs once
// its bundle is loaded. Loading bundles is in CustomUnityAssetLoader.Loading.cs.
using UnityEngine;

public partial class CustomUnityAssetLoader : JSONStorable
{
    public delegate void AssetLoadedCallback();

    public AssetLoadedCallback onLoaded;

    protected void DoLoadedCallbacks()
    {
        if (onLoaded != null) onLoaded();
    }
}
