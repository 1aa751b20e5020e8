// Stand-in for VaM's audio clip loading (URLAudioClipManager, AudioSourceControl): restoring an
// AudioSource atom queues its clip; each queued clip reads its file on the next frame and ends ready,
// or in error when the file can't be read.
using System;
using MVR.FileManagement;
using SimpleJSON;
using UnityEngine;

public partial class URLAudioClipManager
{
    protected void Update()
    {
        foreach (URLAudioClip clip in clips.Values)
        {
            if (clip.ready || clip.error || clip.removed) continue;
            try
            {
                clip.data = FileManager.ReadAllBytes(clip.url);
                clip.ready = true;
            }
            catch (Exception e)
            {
                clip.error = true;
                Debug.LogError("Error loading audio clip " + clip.url + ": " + e.Message);
            }
        }
    }
}

public partial class URLAudioClip
{
    public byte[] data;
}

public class AudioSourceControl : JSONStorable
{
    public URLAudioClip playingClip;

    public override void RestoreFromJSON(JSONClass jc, bool restorePhysical = true, bool restoreAppearance = true, JSONArray presetAtoms = null, bool setMissingToDefault = true)
    {
        base.RestoreFromJSON(jc, restorePhysical, restoreAppearance, presetAtoms, setMissingToDefault);
        JSONNode clip = jc["clip"];
        if (clip != null && !string.IsNullOrEmpty(clip.Value) && URLAudioClipManager.singleton != null)
            playingClip = URLAudioClipManager.singleton.QueueClip(clip.Value, "scene", true);
    }
}
