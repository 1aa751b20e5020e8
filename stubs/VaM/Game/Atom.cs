// Stand-in for VaM's Atom (one object of the scene: a person, a light, an audio source...): its uid,
// type, on state and the storables that hold its saved parts.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Atom : MonoBehaviour
{
    public string uid;
    public string type;
    public bool on = true;

    // The storable a scene's storable id restores into; any other id gets a plain JSONStorable.
    public static readonly Dictionary<string, Type> storableTypes = new Dictionary<string, Type>
    {
        { "geometry", typeof(DAZCharacterSelector) },
        { "PluginManager", typeof(MVRPluginManager) },
        { "control", typeof(FreeControllerV3) },
        { "textures", typeof(DAZCharacterTextureControl) },
        { "AudioSource", typeof(AudioSourceControl) },
        { "asset", typeof(CustomUnityAssetLoader) },
    };

    private readonly List<JSONStorable> _storables = new List<JSONStorable>();

    public JSONStorable GetStorableByID(string storeId)
    {
        foreach (JSONStorable s in _storables)
            if (s.storeId == storeId) return s;
        return null;
    }

    public JSONStorable AddStorable(string storeId)
    {
        JSONStorable s = GetStorableByID(storeId);
        if (s != null) return s;
        Type t;
        if (!storableTypes.TryGetValue(storeId, out t)) t = typeof(JSONStorable);
        s = (JSONStorable)gameObject.AddComponent(t);
        s.storeId = storeId;
        s.containingAtom = this;
        _storables.Add(s);
        return s;
    }
}
