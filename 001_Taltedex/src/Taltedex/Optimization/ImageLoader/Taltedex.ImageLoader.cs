/*
 * Runs a small pool of background threads that call QueuedImage.Process off the calling thread,
 * with at most one request per source key queued or decoding at a time. Dispatch derives the key
 * with KeyForPath and records the request in InFlight, KeyOf and BusyKeys under QueueLock before
 * queueing it. WorkerLoop dequeues under the same lock, skips cancelled or processed jobs, and
 * runs Process. Every dequeued job then reaches Forget, which releases its key so the next image
 * of that source can be dispatched. Enabled gates Dispatch, and queued work is only picked up once
 * Start has created the workers.
 */
using System;
using System.Threading;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;

using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

using UnityEngine;

using MVR.FileManagement;
using SimpleJSON;



namespace Taltedex.Optimization.ImageLoader {
    /// <summary>
    /// One decoding pool thread at a time per source.
    /// Different packs can be decoded in parallel; two images of the same source
    /// are serialized instead.
    /// </summary>
    internal static class DecodePool {

        /// <summary>
        /// Read by Dispatch on every call and volatile, so a change made on one thread is seen by
        /// callers on others without a lock.
        /// </summary>
        internal static volatile bool Enabled = false;
        internal static int MainThreadId = 0;

        /// <summary>Maximum wait of the main thread, in milliseconds.</summary>
        internal const int MainWaitMs = 1000;

        /// <summary>Le thread courant appartient au pool.</summary>
        [ThreadStatic] internal static bool IsPoolThread = false;

        /// <summary>
        /// Dispatched, Decoded and Exceptions are bumped with Interlocked.Increment because the
        /// dispatching thread and several workers update them at the same time.
        /// </summary>
        internal static long Dispatched = 0;
        internal static long Decoded = 0;
        internal static long SkippedBusy = 0;
        internal static long Exceptions = 0;

        /// <summary>
        /// Set as the first step of AuditProcessPatches, so the audit runs at most once even when
        /// it throws.
        /// </summary>
        private static bool _audited;

        // -----------------------------------------------------------------
        // Par source
        // -----------------------------------------------------------------

        private static readonly Dictionary<string, object> KeyLocks = new Dictionary<string, object>(StringComparer.Ordinal);

        /// <summary>
        /// Returns the same lock object for equal key strings (ordinal comparison), creating it on
        /// first use; a null key shares the "?" entry. Entries are never removed, so the dictionary
        /// keeps one object per distinct key ever asked for.
        /// </summary>
        internal static object LockForKey(string key) {
            if (key == null) key = "?";
            lock (KeyLocks) {
                object l;
                if (!KeyLocks.TryGetValue(key, out l)) {
                    l = new object();
                    KeyLocks[key] = l;
                }
                return l;
            }
        }

        /// <summary>
        /// The VAR package uid if the file is in a package, otherwise its path:
        /// the key under which decoding is serialized.
        /// </summary>
        internal static string KeyForPath(string path) {
            // Every request without a path shares the single "file:?" key, so such requests are
            // serialized against each other.
            if (string.IsNullOrEmpty(path)) return "file:?";
            try {
                // A packaged file maps to "pkg:" plus the package uid, so two images from one
                // package share a key; any failure or missing entry falls through to the per-file
                // "file:" key.
                if (FileManager.IsFileInPackage(path)) {
                    VarFileEntry vfe = FileManager.GetVarFileEntry(path);
                    if (vfe != null && vfe.Package != null) return "pkg:" + vfe.Package.Uid;
                }
            } catch (Exception) { }
            return "file:" + path;
        }

        // -----------------------------------------------------------------
        // Pool
        // -----------------------------------------------------------------

        private static AutoResetEvent _signal;
        private static Thread[] _threads;
        private static volatile bool _running;

        internal static int WorkerCount { get; private set; }

        /// <summary>
        /// A request of zero or less picks a count from the cores. For example, 8 cores give 7,
        /// capped to 4; 3 cores give 2; a single core gives 0, raised to 1.
        /// </summary>
        internal static void Start(int requested) {
            int n = requested;
            if (n <= 0) {
                n = Environment.ProcessorCount - 1;
                if (n > 4) n = 4;
                if (n < 1) n = 1;
            }
            WorkerCount = n;

            // The event is created before any worker starts, so WorkerLoop's WaitOne never runs
            // against a null event.
            _signal = new AutoResetEvent(false);
            _running = true;

            _threads = new Thread[n];
            for (int i = 0; i < n; i++) {
                Thread t = new Thread(WorkerLoop);
                t.IsBackground = true;
                t.Name = "Taltedex-Decode-" + i;
                t.Priority = System.Threading.ThreadPriority.BelowNormal;
                _threads[i] = t;
                t.Start();
            }
        }

        /// <summary>
        /// Clears _running, then calls Set once per worker. An AutoResetEvent releases one waiter
        /// per Set, so each sleeping worker wakes, sees the flag and leaves its loop. The threads
        /// are not joined, so a decode already in progress still finishes.
        /// </summary>
        internal static void Stop() {
            _running = false;
            if (_signal == null) return;
            int n = _threads != null ? _threads.Length : 0;
            for (int i = 0; i < n; i++) _signal.Set();
        }

        /// <summary>
        /// One single lock guards the queue and the bookkeeping below.
        /// </summary>
        private static readonly object QueueLock = new object();
        /// <summary>
        /// Requests accepted by Dispatch and not yet taken by a worker.
        /// </summary>
        private static readonly Queue<ImageLoaderThreaded.QueuedImage> Work = new Queue<ImageLoaderThreaded.QueuedImage>();

        // Requests handed to the pool, the source key of each,
        // and the sources currently being decoded.
        private static readonly HashSet<ImageLoaderThreaded.QueuedImage> InFlight =
            new HashSet<ImageLoaderThreaded.QueuedImage>(RefComparer.Instance);
        /// <summary>
        /// Remembers the key computed at dispatch, so Forget releases exactly that key without
        /// looking up the path again.
        /// </summary>
        private static readonly Dictionary<ImageLoaderThreaded.QueuedImage, string> KeyOf =
            new Dictionary<ImageLoaderThreaded.QueuedImage, string>(RefComparer.Instance);
        /// <summary>
        /// Holds the key of each request that is queued or running, not only the ones decoding; a
        /// failed Add means the source is taken.
        /// </summary>
        private static readonly HashSet<string> BusyKeys = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Compares requests by identity, and hashes with RuntimeHelpers.GetHashCode so any Equals
        /// or GetHashCode override on QueuedImage is ignored.
        /// </summary>
        private sealed class RefComparer : IEqualityComparer<ImageLoaderThreaded.QueuedImage> {
            internal static readonly RefComparer Instance = new RefComparer();
            public bool Equals(ImageLoaderThreaded.QueuedImage a, ImageLoaderThreaded.QueuedImage b) {
                return ReferenceEquals(a, b);
            }
            public int GetHashCode(ImageLoaderThreaded.QueuedImage o) {
                return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
            }
        }

        /// <summary>
        /// Hands a request to the pool, unless it is already there or its
        /// source is being decoded.
        /// </summary>
        internal static bool Dispatch(ImageLoaderThreaded.QueuedImage qi) {
            // False means the pool did not take the request: disabled, null, already in flight, or
            // its source key held by another request.
            if (!Enabled || qi == null) return false;
            if (!_audited) AuditProcessPatches();

            string key = KeyForPath(qi.imgPath);

            lock (QueueLock) {
                if (InFlight.Contains(qi)) return false;
                // A second image of the same package is refused even while the first only waits in
                // the queue, because the key is added at dispatch time.
                if (!BusyKeys.Add(key)) return false; // the source is being decoded
                InFlight.Add(qi);
                KeyOf[qi] = key;
                Work.Enqueue(qi);
            }
            // The counter and the wake-up happen outside the lock; Set wakes at most one waiting
            // worker.
            Interlocked.Increment(ref Dispatched);
            if (_signal != null) _signal.Set();
            return true;
        }

        /// <summary>Clé portée par une demande confiée au pool.</summary>
        internal static string KnownKey(ImageLoaderThreaded.QueuedImage qi) {
            // Null for a request that was never dispatched, or that Forget or ForgetAll has
            // already released.
            if (qi == null) return null;
            lock (QueueLock) {
                string k;
                return KeyOf.TryGetValue(qi, out k) ? k : null;
            }
        }

        /// <summary>A request has finished: we free up its source.</summary>
        internal static void Forget(ImageLoaderThreaded.QueuedImage qi) {
            if (qi == null) return;
            lock (QueueLock) {
                // A request that is not tracked, for example one cleared by ForgetAll, frees
                // nothing, so it cannot release a key that a later dispatch of the same source now
                // holds.
                if (!InFlight.Remove(qi)) return;
                string key;
                if (KeyOf.TryGetValue(qi, out key)) {
                    KeyOf.Remove(qi);
                    BusyKeys.Remove(key);
                }
            }
        }

        /// <summary>
        /// Drops every pending request and frees every source.
        /// </summary>
        internal static void ForgetAll() {
            // A job a worker has already dequeued still runs; its Forget afterwards finds nothing
            // to remove.
            lock (QueueLock) {
                InFlight.Clear();
                KeyOf.Clear();
                BusyKeys.Clear();
                Work.Clear();
            }
        }

        // -----------------------------------------------------------------
        // Audit : who else patches Process() ?
        // -----------------------------------------------------------------

        private static void AuditProcessPatches() {
            _audited = true;
            try {
                // Looks up the nested type and its Process method by name, then reads Harmony's
                // record of every patch applied to it.
                Type t = AccessTools.Inner(typeof(ImageLoaderThreaded), "QueuedImage");
                MethodInfo m = (t != null) ? AccessTools.Method(t, "Process") : null;
                if (m == null) return;

                Patches info = Harmony.GetPatchInfo(m);
                if (info == null) return;

                List<string> foreign = new List<string>();
                Collect(info.Prefixes, foreign);
                Collect(info.Postfixes, foreign);
                Collect(info.Transpilers, foreign);
                Collect(info.Finalizers, foreign);

                // Warns only when some patch owner remains after Collect's filtering.
                if (foreign.Count > 0) {
                    Log.Warn("parallel decoding: QueuedImage.Process is also patched by [" + string.Join(", ", foreign.ToArray())
                        + "]. That code will now run on " + WorkerCount
                        + " threads at once; if it touches shared state without a lock, it can freeze the game. "
                        + "If it freezes, set ParallelDecode=false to rule it out.");
                }
            } catch (Exception) { }
        }

        private static void Collect(ICollection<Patch> patches, List<string> into) {
            if (patches == null) return;
            foreach (Patch p in patches) {
                string o = p.owner;
                if (string.IsNullOrEmpty(o)) continue;
                // Owners with either of these two prefixes are left out of the warning.
                if (o.StartsWith("vambooster.", StringComparison.Ordinal)) continue;
                if (o.StartsWith("taltedex.", StringComparison.Ordinal)) continue;
                // Each owner is listed once even if it adds several patches.
                if (!into.Contains(o)) into.Add(o);
            }
        }

        // -----------------------------------------------------------------
        // Boucle de travail
        // -----------------------------------------------------------------

        private static void WorkerLoop() {
            // Thread-static, so the flag is true only on pool threads and stays false everywhere
            // else.
            IsPoolThread = true;
            while (_running) {
                ImageLoaderThreaded.QueuedImage job = null;
                lock (QueueLock) {
                    // Only the dequeue is locked; Process runs outside the lock, so other workers
                    // and Dispatch are not held up during a decode.
                    if (Work.Count > 0) job = Work.Dequeue();
                }
                if (job == null) {
                    // The 200 ms timeout lets an idle worker recheck _running and the queue even
                    // when another worker consumed the Set.
                    _signal.WaitOne(200);
                    continue;
                }

                try {
                    // This continue still passes through finally, so a skipped job releases its
                    // key like a decoded one.
                    if (job.cancel || job.processed) continue;
                    job.Process();
                    Interlocked.Increment(ref Decoded);
                } catch (Exception ex) {
                    // En cas d'exception, la demande est marquée en erreur et traitée.
                    Interlocked.Increment(ref Exceptions);
                    // Marks the request as processed with an error, so its owner sees it as
                    // finished rather than pending.
                    try { job.hadError = true; job.processed = true; } catch (Exception) { }
                    Log.Error("decode failed: " + ex.Message);
                } finally {
                    Forget(job); // quoi qu'il arrive, la source est libérée
                }
            }
        }
    }
}
