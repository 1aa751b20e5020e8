// Stand-in for VaM's DAZCharacterTextureControl (a person's "textures" storable): each image url it
// restores is queued on the image loader.
using SimpleJSON;

public partial class DAZCharacterTextureControl : JSONStorable
{
    public override void RestoreFromJSON(JSONClass jc, bool restorePhysical = true, bool restoreAppearance = true, JSONArray presetAtoms = null, bool setMissingToDefault = true)
    {
        base.RestoreFromJSON(jc, restorePhysical, restoreAppearance, presetAtoms, setMissingToDefault);
        if (!restoreAppearance || ImageLoaderThreaded.singleton == null) return;
        foreach (JSONNode n in jc.Childs)
        {
            string url = n.Value;
            string lower = url.ToLowerInvariant();
            if (lower.EndsWith(".png") || lower.EndsWith(".jpg") || lower.EndsWith(".jpeg"))
                ImageLoaderThreaded.singleton.QueueImage(new ImageLoaderThreaded.QueuedImage { imgPath = url });
        }
    }
}
