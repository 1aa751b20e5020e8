// Stand-in for VaM's ImageLoaderThreaded (the image queue): images queued from the main thread, read and
// decoded one at a time by a worker thread (through the disk cache when caching is on), then finalized
// on the main thread one per Update: texture, callback, removal from the queue.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using MVR.FileManagement;
using SimpleJSON;
using UnityEngine;

public partial class ImageLoaderThreaded : MonoBehaviour
{
    public delegate void ImageLoaderCallback(QueuedImage qi);

    public class QueuedImage
    {
        public string imgPath;
        public bool isThumbnail;
        public bool processed;
        public bool preprocessed;
        public bool hadError;
        public string errorText;
        public bool cancel;
        public bool finished;
        public int width;
        public int height;
        public byte[] raw;
        public Texture2D tex;
        public ImageLoaderCallback callback;

        // The cache file of this image, named after the file, its size and its write time.
        protected string GetDiskCachePath()
        {
            FileEntry fe = FileManager.GetFileEntry(imgPath);
            string dir = CacheManager.GetTextureCacheDir();
            if (fe == null || dir == null) return null;
            string name = Path.GetFileName(imgPath).Replace('.', '_');
            return dir + "/" + name + "_" + fe.Size + "_" + fe.LastWriteTime.ToFileTime() + (isThumbnail ? "_thumb" : string.Empty) + ".vamcache";
        }

        // Reads and decodes the image, from the disk cache when it holds it, else from the file,
        // then writes the cache pair.
        public void Process()
        {
            if (processed) return;
            string cache = CacheManager.CachingEnabled ? GetDiskCachePath() : null;
            if (cache != null && File.Exists(cache) && File.Exists(cache + "meta"))
            {
                JSONNode meta = JSON.Parse(File.ReadAllText(cache + "meta"));
                width = meta["width"].AsInt;
                height = meta["height"].AsInt;
                raw = File.ReadAllBytes(cache);
                preprocessed = true;
            }
            else
            {
                byte[] bytes = FileManager.ReadAllBytes(imgPath);
                var probe = new Texture2D(1, 1);
                if (!probe.LoadImage(bytes))
                {
                    hadError = true;
                    errorText = "Could not decode image " + imgPath;
                    processed = true;
                    return;
                }
                width = probe.width;
                height = probe.height;
                raw = bytes;
                if (cache != null)
                {
                    File.WriteAllBytes(cache, raw);
                    File.WriteAllText(cache + "meta", "{\"width\":\"" + width + "\",\"height\":\"" + height + "\"}");
                }
            }
            processed = true;
        }

        public void Finish()
        {
            if (!hadError && raw != null)
            {
                tex = new Texture2D(width, height);
                tex.LoadImage(raw);
            }
            raw = null;
            finished = true;
        }
    }

    protected class ImageLoaderTaskInfo
    {
        public string name;
        public AutoResetEvent resetEvent;
        public Thread thread;
        public volatile bool working;
        public volatile bool kill;
    }

    public static ImageLoaderThreaded singleton;

    public GameObject progressHUD;

    protected ImageLoaderTaskInfo imageLoaderTask;
    protected bool _threadsRunning;
    protected LinkedList<QueuedImage> queuedImages = new LinkedList<QueuedImage>();

    protected void Awake()
    {
        singleton = this;
    }

    public void QueueImage(QueuedImage qi)
    {
        lock (queuedImages) queuedImages.AddLast(qi);
    }

    public void QueueThumbnail(QueuedImage qi)
    {
        qi.isThumbnail = true;
        lock (queuedImages) queuedImages.AddLast(qi);
    }

    protected void StartThreads()
    {
        if (_threadsRunning) return;
        _threadsRunning = true;
        imageLoaderTask = new ImageLoaderTaskInfo { name = "ImageLoaderTask", resetEvent = new AutoResetEvent(false) };
        imageLoaderTask.thread = new Thread(MTTask) { IsBackground = true, Name = imageLoaderTask.name };
        imageLoaderTask.thread.Start(imageLoaderTask);
    }

    protected void StopThreads()
    {
        if (!_threadsRunning) return;
        _threadsRunning = false;
        imageLoaderTask.kill = true;
        imageLoaderTask.resetEvent.Set();
    }

    protected void MTTask(object info)
    {
        var task = (ImageLoaderTaskInfo)info;
        while (true)
        {
            task.resetEvent.WaitOne(-1, true);
            if (task.kill) break;
            ProcessImageQueueThreaded();
            task.working = false;
        }
    }

    protected void ProcessImageQueueThreaded()
    {
        QueuedImage qi = null;
        lock (queuedImages) if (queuedImages.Count > 0) qi = queuedImages.First.Value;
        if (qi != null && !qi.processed && !qi.cancel)
        {
            try { qi.Process(); }
            catch (Exception e) { qi.hadError = true; qi.errorText = e.Message; qi.processed = true; }
        }
    }

    // Drops the cancelled images at the head of the queue.
    protected void PreprocessImageQueue()
    {
        lock (queuedImages)
            while (queuedImages.Count > 0 && queuedImages.First.Value.cancel) queuedImages.RemoveFirst();
    }

    protected void PostProcessImageQueue()
    {
        QueuedImage qi;
        lock (queuedImages)
        {
            if (queuedImages.Count == 0 || !queuedImages.First.Value.processed) return;
            qi = queuedImages.First.Value;
            queuedImages.RemoveFirst();
        }
        qi.Finish();
        if (qi.hadError) Debug.LogError("Error during image processing: " + qi.errorText);
        if (!qi.cancel && qi.callback != null) qi.callback(qi);
    }

    protected void Update()
    {
        StartThreads();
        if (imageLoaderTask.working) return;
        PostProcessImageQueue();
        if (queuedImages.Count > 0)
        {
            PreprocessImageQueue();
            imageLoaderTask.working = true;
            imageLoaderTask.resetEvent.Set();
        }
    }

    protected void OnDestroy()
    {
        StopThreads();
    }
}
