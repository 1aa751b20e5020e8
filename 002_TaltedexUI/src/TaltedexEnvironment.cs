/*
 * Gathers read-only figures for the control panel. Capture builds a new Snapshot on each call from
 * the loaded scene's atoms, from package counts read by reflection out of FileManager's non-public
 * static fields, and from process memory, uptime and the size of a cache folder. Scene counting
 * runs on its own path: RequestSceneScan queues a worker that writes shared fields under ScanLock,
 * and Capture copies whatever the last finished scan stored. Scenes therefore stays -1 until a
 * scan has been requested and has succeeded. The working-set and cache probes are throttled by
 * unscaled time, to once per second and once every five seconds, and between probes they return
 * the values they already hold. The Format helpers turn these numbers into display strings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using MVR.FileManagement;
using UnityEngine;

namespace Taltedex.UI
{
    // Read-only environment telemetry shown by the overlay's control panel.
    // Everything here only observes state: it never writes game files.
    internal static class TaltedexEnvironment
    {
        private static readonly Type FileManagerType = typeof(FileManager);
        /// <summary>
        /// If a field lookup yields null, CountOf reports -1 for it, which FormatCount shows as
        /// "n/a".
        /// </summary>
        private static readonly FieldInfo PackagesByUidField =
            AccessTools.Field(FileManagerType, "packagesByUid");
        private static readonly FieldInfo EnabledPackagesField =
            AccessTools.Field(FileManagerType, "enabledPackages");

        private const string SceneRoot = "Saves/scene";
        /// <summary>
        /// Regular expression matching any file name ending in ".json".
        /// </summary>
        private const string SceneRegex = ".*\\.json$";

        private static readonly object ScanLock = new object();
        /// <summary>
        /// -1 means no scan has succeeded yet. Every scan field is read and written only while
        /// ScanLock is held, because the worker thread writes them.
        /// </summary>
        private static int _sceneCount = -1;
        private static bool _scanRunning;
        private static bool _scanDone;
        private static int _scenePackagedCount;
        private static string _scanError;

        private static string _cacheDirectory;
        private static int _cacheFiles;
        private static long _cacheBytes;
        /// <summary>
        /// Both probe deadlines start at 0, so the first Capture probes at once.
        /// </summary>
        private static float _nextCacheProbe;

        private static long _workingSetBytes;
        private static float _nextWorkingSetProbe;

        internal sealed class Snapshot
        {
            public int Packages;
            public int PackagesEnabled;
            public int Scenes = -1;
            public int ScenesInPackages;
            public string ScenesStatus = string.Empty;
            public int Atoms;
            public int Persons;
            public string CurrentScene = string.Empty;
            public long ManagedBytes;
            public long WorkingSetBytes;
            public float Uptime;
            public string VamRoot = string.Empty;
            public int CacheFiles;
            public long CacheBytes;
            public string CacheDirectory = string.Empty;
        }

        // Cheap live values, refreshed every time the control panel captures.
        internal static Snapshot Capture()
        {
            Snapshot snapshot = new Snapshot();

            SuperController sc = SuperController.singleton;
            if (sc != null)
            {
                snapshot.CurrentScene = SceneName(sc);
                CountAtoms(sc, snapshot);
            }

            snapshot.VamRoot = VamRoot();
            snapshot.Packages = CountOf(PackagesByUidField);
            snapshot.PackagesEnabled = CountOf(EnabledPackagesField);

            lock (ScanLock)
            {
                snapshot.Scenes = _sceneCount;
                snapshot.ScenesInPackages = _scenePackagedCount;
                // The status follows this order: a running scan shows "scanning...", then a stored
                // error, then an empty string after a successful scan, and "not scanned" before
                // any scan.
                snapshot.ScenesStatus = _scanRunning ? "scanning..." : (_scanError ?? (_scanDone ? string.Empty : "not scanned"));
            }

            // No collection is forced, so the managed figure is approximate but cheap enough to
            // read on every capture.
            snapshot.ManagedBytes = GC.GetTotalMemory(forceFullCollection: false);
            snapshot.WorkingSetBytes = WorkingSet();
            snapshot.Uptime = Time.realtimeSinceStartup;

            ProbeCacheDirectory();
            snapshot.CacheFiles = _cacheFiles;
            snapshot.CacheBytes = _cacheBytes;
            snapshot.CacheDirectory = _cacheDirectory ?? string.Empty;

            return snapshot;
        }

        // Scene counting walks the whole content index, which is too slow for
        // the main thread; it runs on a worker.
        internal static void RequestSceneScan(bool force)
        {
            lock (ScanLock)
            {
                // A request made while a scan runs is dropped, and once a scan has finished only a
                // forced request starts a new one.
                if (_scanRunning || (_scanDone && !force))
                {
                    return;
                }
                _scanRunning = true;
                // The error is cleared here, under the lock, so a capture taken during the new
                // scan shows "scanning..." and not the old failure.
                _scanError = null;
            }

            ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                int count = 0;
                int packaged = 0;
                string error = null;
                try
                {
                    List<FileEntry> scenes = new List<FileEntry>(1024);
                    FileManager.FindAllFilesRegex(SceneRoot, SceneRegex, scenes, false);
                    for (int i = 0; i < scenes.Count; i++)
                    {
                        FileEntry entry = scenes[i];
                        // Hidden entries and null slots are left out of both totals.
                        if (entry == null || entry.IsHidden())
                        {
                            continue;
                        }
                        count++;
                        // Entries that come from a package count toward the packaged total as well
                        // as the overall total.
                        if (entry is VarFileEntry)
                        {
                            packaged++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    error = "scan failed: " + ex.Message;
                }

                lock (ScanLock)
                {
                    // After a failed scan the previous counts stay in place, and the status line
                    // shows the error.
                    if (error == null)
                    {
                        _sceneCount = count;
                        _scenePackagedCount = packaged;
                    }
                    _scanError = error;
                    // Done is set even after a failure, so only a forced request retries a scan
                    // that failed.
                    _scanDone = true;
                    _scanRunning = false;
                }
            });
        }

        private static void CountAtoms(SuperController sc, Snapshot snapshot)
        {
            try
            {
                List<Atom> atoms = sc.GetAtoms();
                if (atoms == null)
                {
                    return;
                }
                for (int i = 0; i < atoms.Count; i++)
                {
                    Atom atom = atoms[i];
                    if (atom == null)
                    {
                        continue;
                    }
                    snapshot.Atoms++;
                    // The type check ignores case, so "person" and "Person" both count.
                    if (string.Equals(atom.type, "Person", StringComparison.OrdinalIgnoreCase))
                    {
                        snapshot.Persons++;
                    }
                }
            }
            catch
            {
                // Reading a half-built atom list is never fatal to the control panel.
            }
        }

        // Works for both a Dictionary<,> (packagesByUid) and a List (enabledPackages).
        private static int CountOf(FieldInfo field)
        {
            if (field == null)
            {
                return -1;
            }
            try
            {
                object value = field.GetValue(null);
                if (value == null)
                {
                    return -1;
                }
                ICollection collection = value as ICollection;
                if (collection != null)
                {
                    return collection.Count;
                }
                PropertyInfo count = value.GetType().GetProperty(
                    "Count", BindingFlags.Instance | BindingFlags.Public);
                object raw = count != null ? count.GetValue(value, null) : null;
                return raw is int ? (int)raw : -1;
            }
            catch
            {
                return -1;
            }
        }

        private static string SceneName(SuperController sc)
        {
            // For "Saves/scene/sub/My.scene.json" this returns "My.scene": backslashes become
            // slashes, the folders are cut away and then the last extension is removed.
            string raw = sc.LoadedSceneName;
            if (string.IsNullOrEmpty(raw))
            {
                return string.Empty;
            }
            raw = raw.Replace('\\', '/');
            int slash = raw.LastIndexOf('/');
            if (slash >= 0)
            {
                raw = raw.Substring(slash + 1);
            }
            int dot = raw.LastIndexOf('.');
            // The dot must be past position 0, so a name that begins with a dot, such as ".json",
            // is kept whole.
            if (dot > 0)
            {
                raw = raw.Substring(0, dot);
            }
            return raw;
        }

        // Application.dataPath is the data folder; its parent is the VaM root.
        private static string VamRoot()
        {
            try
            {
                return Directory.GetParent(Application.dataPath).FullName;
            }
            catch
            {
                // An empty root makes the cache path resolve to a bare relative "taltedex-cache".
                return string.Empty;
            }
        }

        private static long WorkingSet()
        {
            // This is throttled to one process query per second. Between queries the last reading
            // is returned, and it is 0 after a failed query.
            if (Time.unscaledTime < _nextWorkingSetProbe)
            {
                return _workingSetBytes;
            }
            _nextWorkingSetProbe = Time.unscaledTime + 1f;
            try
            {
                // The Process object is disposed at once; only the 64-bit working set is kept.
                using (System.Diagnostics.Process process = System.Diagnostics.Process.GetCurrentProcess())
                {
                    _workingSetBytes = process.WorkingSet64;
                }
            }
            catch
            {
                _workingSetBytes = 0L;
            }
            return _workingSetBytes;
        }

        private static void ProbeCacheDirectory()
        {
            // The probe runs early whenever the cache directory has not been resolved yet;
            // otherwise it waits five seconds between scans.
            if (Time.unscaledTime < _nextCacheProbe && _cacheDirectory != null)
            {
                return;
            }
            _nextCacheProbe = Time.unscaledTime + 5f;
            try
            {
                if (_cacheDirectory == null)
                {
                    // The path is resolved once and reused by every later probe.
                    _cacheDirectory = Path.Combine(VamRoot(), "taltedex-cache");
                }
                if (!Directory.Exists(_cacheDirectory))
                {
                    _cacheFiles = 0;
                    _cacheBytes = 0L;
                    return;
                }
                string[] files = Directory.GetFiles(_cacheDirectory);
                long bytes = 0L;
                for (int i = 0; i < files.Length; i++)
                {
                    try
                    {
                        // A file whose length cannot be read still counts in the file total but
                        // adds no bytes.
                        bytes += new FileInfo(files[i]).Length;
                    }
                    catch
                    {
                    }
                }
                _cacheFiles = files.Length;
                _cacheBytes = bytes;
            }
            catch
            {
                _cacheFiles = 0;
                _cacheBytes = 0L;
            }
        }

        internal static string FormatBytes(long bytes)
        {
            // Zero and negative values both show as "0 B".
            if (bytes <= 0)
            {
                return "0 B";
            }
            // The thresholds use 1024-based units; for example 5,242,880 bytes falls in the MB
            // branch and prints "5.0 MB".
            if (bytes >= 1024L * 1024L * 1024L)
            {
                return ((float)bytes / (1024f * 1024f * 1024f)).ToString("0.00") + " GB";
            }
            if (bytes >= 1024L * 1024L)
            {
                return ((float)bytes / (1024f * 1024f)).ToString("0.0") + " MB";
            }
            if (bytes >= 1024L)
            {
                return ((float)bytes / 1024f).ToString("0") + " KB";
            }
            return bytes + " B";
        }

        internal static string FormatCount(int value)
        {
            // Negative values, used here for "unknown", print "n/a". Others get the current
            // culture's group separators, for example "12,345".
            return value < 0 ? "n/a" : value.ToString("N0");
        }

        internal static string FormatDuration(float seconds)
        {
            if (seconds < 0f)
            {
                seconds = 0f;
            }
            // The seconds are truncated and the hours never wrap: 3725.9 gives "01:02:05", and
            // 360000 gives "100:00:00".
            int total = (int)seconds;
            int hours = total / 3600;
            int minutes = (total % 3600) / 60;
            int secs = total % 60;
            return string.Format("{0:00}:{1:00}:{2:00}", hours, minutes, secs);
        }
    }
}
