// Stand-in for VaM's URLAudioClipManager (the scene's sound clips by url) and URLAudioClip (one clip and
// its load state). Loading the audio is in URLAudioClipManager.Loading.cs.
using System.Collections.Generic;
using UnityEngine;

public partial class URLAudioClipManager : MonoBehaviour
{
    public static URLAudioClipManager singleton;

    protected Dictionary<string, URLAudioClip> clips = new Dictionary<string, URLAudioClip>();

    protected void Awake()
    {
        singleton = this;
    }

    public URLAudioClip QueueClip(string url, string category, bool fromRestore)
    {
        URLAudioClip clip;
        if (!clips.TryGetValue(url, out clip))
        {
            clip = new URLAudioClip { url = url, category = category };
            clips[url] = clip;
        }
        return clip;
    }
}

public partial class URLAudioClip
{
    public string url;
    public string category;
    public bool ready;
    public bool error;
    public bool removed;
}
