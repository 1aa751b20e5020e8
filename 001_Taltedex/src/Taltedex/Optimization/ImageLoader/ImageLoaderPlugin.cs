/*
 * Replaces ImageLoaderThreaded.Update with the Harmony prefix ImageLoaderBind.PumpPrefix, after
 * copying the per-frame time budget and entry cap from config into ImageLoaderBind's statics. If
 * ParallelDecode is on, it also patches QueuedImage.Process and ProcessImageQueueThreaded under a
 * second Harmony id. That lets a failed pool setup be rolled back while the pump stays patched.
 * TexturePoolPatches puts each Process call behind a per-key lock from DecodePool, shared by the
 * main thread, the native worker and pool threads, and its finalizers stop exceptions from
 * escaping. DecodePoolLifetime, attached to the host object, shuts the pool down when the host is
 * destroyed.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using MVR.FileManagement;

namespace Taltedex.Optimization.ImageLoader
{
    /// <summary>
    /// ImageLoaderThreaded.Update() ne finalise qu'UNE entrée par frame.
    ///
    /// Fix : on remplace le corps de ImageLoaderThreaded.Update() par une
    /// boucle bornée en temps et en nombre d'entrées, qui finalise sur le Main
    /// Thread les images déjà en cache et laisse les autres au worker natif.
    /// En option, un pool décode en parallèle les images en tête de file.
    ///
    /// Le prefix rend toujours false : VaM n'appelle jamais la méthode native.
    /// </summary>
    internal sealed class ImageLoaderPlugin : TaltedexModule
    {
        public const string Guid = "vambooster.imageloader";

        /// <summary>
        /// Two separate Harmony instances, so the pool's UnpatchSelf in EnablePool cannot remove
        /// the Update prefix.
        /// </summary>
        private Harmony _harmony;
        private Harmony _poolHarmony;

        /// <summary>
        /// BindConfig fills these values and Enable applies them. Enable relies on BindConfig
        /// having run first.
        /// </summary>
        private int _budgetMs;
        private int _maxPerFrame;
        private bool _parallelDecode;
        private int _decodeWorkers;
        private int _prefetchWindow;
        private ManualLogSource _log;

        public override string Name { get { return "ImageLoader"; } }

        public override void BindConfig(ConfigFile config)
        {
            var en = config.Bind("ImageLoader", "Enabled", true,
                "Drains the image queue several per frame (memory + disk cache) instead of one at a time. " +
                "Bitmap decoding and web requests stay on the native worker.");
            var budget = config.Bind("ImageLoader.Pump", "BudgetMs", 8,
                "Time budget (ms) for draining cached images per frame on the main thread. Higher = faster first " +
                "display but heavier frames. 8 ms keeps ~60 fps.");
            var mpf = config.Bind("ImageLoader.Pump", "MaxPerFrame", 128,
                "Cap on images finalized per frame (safety net on top of the time budget).");
            _parallelDecode = config.Bind("ImageLoader.Pool", "ParallelDecode", true,
                "Decodes in parallel, on background threads, the images that are NEITHER in memory cache NOR in " +
                "disk cache — the ones the pump had to leave to the native worker at one per frame. Without this, " +
                "a single cold image at the head of the queue stops the draining of the cached images behind it. " +
                "Set to false to go back to the pump alone (batch draining stays active either way).").Value;
            // The value is passed unchanged to DecodePool.Start; this class does not resolve what
            // 0 means.
            _decodeWorkers = config.Bind("ImageLoader.Pool", "DecodeWorkers", 0,
                "Number of decode threads. 0 = auto = min(4, cores-1). Beyond 4 you saturate disk reads without gaining CPU.").Value;
            _prefetchWindow = config.Bind("ImageLoader.Pool", "PrefetchWindow", 24,
                "Number of head images handed to the pool per frame. Since the queue is finalized in strict FIFO, " +
                "prefetching beyond that keeps the threads busy on images whose display is still far off.").Value;

            _budgetMs = budget.Value;
            _maxPerFrame = mpf.Value;
            Enabled = en.Value;
        }

        public override void Enable(ManualLogSource log, GameObject host)
        {
            _log = log;
            Log.Init(log);
            // Clamped to at least 1, so a configured 0 or negative value still lets the pump loop
            // finalise entries. For example, BudgetMs=0 becomes 1 ms and MaxPerFrame=-5 becomes 1.
            ImageLoaderBind.BudgetMs = Math.Max(1, _budgetMs);
            ImageLoaderBind.MaxPerFrame = Math.Max(1, _maxPerFrame);

            // Any exception while probing the reflected members is treated the same as a missing
            // member: the module disables itself without patching anything.
            try
            {
                if (!ImageLoaderBind.Ready)
                {
                    _log.LogError("[ImageLoader] native member not found (ImageLoaderThreaded changed?) — DISABLED.");
                    SelfDisabled = true;
                    return;
                }
            }
            catch (Exception ex)
            {
                _log.LogError("[ImageLoader] probing failed (" + ex.Message + ") — DISABLED.");
                SelfDisabled = true;
                return;
            }

            _harmony = new Harmony(Guid);
            try
            {
                var target = AccessTools.Method(typeof(ImageLoaderThreaded), "Update");
                if (target == null)
                {
                    _log.LogError("[ImageLoader] ImageLoaderThreaded.Update not found — DISABLED.");
                    SelfDisabled = true;
                    return;
                }
                // PumpPrefix always returns false, so while this patch is in place the native
                // Update body never runs and PumpPrefix alone drives the queue.
                _harmony.Patch(target,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(ImageLoaderBind), "PumpPrefix")));
            }
            catch (Exception ex)
            {
                _log.LogError("[ImageLoader] patch failed (" + ex.Message + ") — DISABLED.");
                if (_harmony != null) _harmony.UnpatchSelf();
                SelfDisabled = true;
                return;
            }

            // The pool is set up only after the pump patch has succeeded. A pool failure leaves
            // the pump active.
            if (_parallelDecode)
                EnablePool(host);

            _log.LogInfo(string.Format(
                "[ImageLoader] active. Budget {0} ms, max {1}/frame. Parallel decoding: {2}.",
                ImageLoaderBind.BudgetMs, ImageLoaderBind.MaxPerFrame,
                DecodePool.Enabled ? DecodePool.WorkerCount + " threads" : "no"));
        }

        /// <summary>
        /// Pool de décodage parallèle. Si sa mise en place échoue, les patches
        /// du pool sont retirés et la pompe seule reste active.
        /// </summary>
        private void EnablePool(GameObject host)
        {
            try
            {
                var qiType = AccessTools.Inner(typeof(ImageLoaderThreaded), "QueuedImage");
                var process = qiType != null
                    ? AccessTools.Method(qiType, "Process")
                    : null;
                var procQueue = AccessTools.Method(typeof(ImageLoaderThreaded), "ProcessImageQueueThreaded");
                // If either method is missing, the method returns before any pool patch is made,
                // and DecodePool.Enabled stays false.
                if (process == null || procQueue == null)
                {
                    _log.LogWarning("[ImageLoader] QueuedImage.Process or ProcessImageQueueThreaded not found — parallel decoding disabled, pump kept.");
                    return;
                }

                _poolHarmony = new Harmony("vambooster.imageloader.pool");
                // The prefix may take the key lock and pass it through __state. The finalizer
                // releases it and swallows exceptions from Process.
                _poolHarmony.Patch(process,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(TexturePoolPatches), "ProcessPrefix")),
                    finalizer: new HarmonyMethod(AccessTools.Method(typeof(TexturePoolPatches), "ProcessFinalizer")));
                _poolHarmony.Patch(procQueue,
                    finalizer: new HarmonyMethod(AccessTools.Method(typeof(TexturePoolPatches), "ProcessQueueThreadedFinalizer")));

                // Order matters here. The window, the main-thread id and the started workers are
                // all in place before Enabled is set to true. ProcessPrefix and Prefetch ignore
                // the pool while Enabled is false, so they never see it half configured.
                ImageLoaderBind.PrefetchWindow = Math.Max(1, _prefetchWindow);
                // Enable's thread is recorded as the main thread. ProcessPrefix uses this id to
                // decide whether a blocked caller waits for a bounded time or gives up its turn.
                DecodePool.MainThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
                DecodePool.Start(_decodeWorkers);
                DecodePool.Enabled = true;
                // DecodePoolLifetime's OnDestroy stops the pool when the host GameObject is
                // destroyed.
                host.AddComponent<DecodePoolLifetime>();
            }
            catch (Exception ex)
            {
                _log.LogWarning("[ImageLoader] parallel decoding unavailable (" + ex.Message + ") — pump kept.");
                // Rollback: the pool is disabled, the workers are stopped, and only the pool
                // patches are removed. The Update prefix stays.
                DecodePool.Enabled = false;
                try { DecodePool.Stop(); } catch (Exception) { }
                if (_poolHarmony != null)
                {
                    try { _poolHarmony.UnpatchSelf(); } catch (Exception) { }
                    _poolHarmony = null;
                }
            }
        }

        public override void LogStats(ManualLogSource log)
        {
            log.LogInfo(string.Format(
                "[ImageLoader] {0} images drained from cache (batch), {1} handed to the worker (decode/web).",
                ImageLoaderBind.DrainedCached, ImageLoaderBind.HandedToWorker));
            // The faulted-evictions line is logged only when at least one entry was forced out of
            // the queue.
            if (ImageLoaderBind.FaultedEvictions > 0)
                log.LogWarning(string.Format(
                    "[ImageLoader] {0} faulted image(s) finalized (anti-loop breaker).",
                    ImageLoaderBind.FaultedEvictions));
            if (DecodePool.Enabled)
                log.LogInfo(string.Format(
                    "[ImageLoader] pool {0} threads: {1} images handed, {2} decoded, {3} turns yielded (package busy), {4} exceptions.",
                    DecodePool.WorkerCount, DecodePool.Dispatched, DecodePool.Decoded,
                    DecodePool.SkippedBusy, DecodePool.Exceptions));
        }
    }

    /// <summary>
    /// Éteint le pool à la destruction de l'objet hôte : d'abord rendre le
    /// flux natif, puis arrêter le pool et oublier ses entrées.
    /// </summary>
    internal sealed class DecodePoolLifetime : UnityEngine.MonoBehaviour
    {
        private void OnDestroy()
        {
            // Enabled is cleared first so that prefixes running meanwhile go back to the native,
            // unlocked path before the workers are stopped and their entries are forgotten.
            DecodePool.Enabled = false;
            try { DecodePool.Stop(); } catch (Exception) { }
            try { DecodePool.ForgetAll(); } catch (Exception) { }
        }
    }

    /// <summary>
    /// The same null-guarded logger as in the FileIndex namespace, with its own separate static
    /// state.
    /// </summary>
    internal static class Log
    {
        private static ManualLogSource _log;
        public static void Init(ManualLogSource log) { _log = log; }
        public static void Info(string msg) { if (_log != null) _log.LogInfo(msg); }
        public static void Warn(string msg) { if (_log != null) _log.LogWarning(msg); }
        public static void Error(string msg) { if (_log != null) _log.LogError(msg); }
    }

    /// <summary>
    /// Garde CHAQUE traitement d'image derrière le verrou de sa clé, partagé
    /// entre le Main Thread, le worker natif et le pool de décodage, et avale
    /// les exceptions qui bloqueraient la file.
    /// </summary>
    internal static class TexturePoolPatches
    {
        /// <summary>
        /// Returning true runs the native Process and returning false skips it. __state carries the
        /// acquired lock object to ProcessFinalizer, and stays null whenever no lock is held.
        /// </summary>
        internal static bool ProcessPrefix(ImageLoaderThreaded.QueuedImage __instance, ref object __state)
        {
            __state = null;
            if (!DecodePool.Enabled || __instance == null) return true;
            // An entry that is already processed is skipped, so a result decoded by another thread
            // is not decoded again.
            if (__instance.processed) return false;

            try
            {
                // KnownKey d'abord, la clé calculée depuis le chemin en repli.
                string key = DecodePool.KnownKey(__instance);
                // A pool thread with no known key runs Process without taking a lock.
                if (key == null && DecodePool.IsPoolThread) return true;
                if (key == null) key = DecodePool.KeyForPath(__instance.imgPath);
                object gate = DecodePool.LockForKey(key);

                // Pool threads may block on Enter because they are not the main thread.
                if (DecodePool.IsPoolThread)
                {
                    // Worker du pool : il peut attendre le verrou sans bloquer
                    // le Main Thread.
                    System.Threading.Monitor.Enter(gate);
                }
                else if (!System.Threading.Monitor.TryEnter(gate))
                {
                    // The native worker gives up its turn when the lock is busy. Process is
                    // skipped, so the entry stays unprocessed for a later attempt.
                    if (System.Threading.Thread.CurrentThread.ManagedThreadId != DecodePool.MainThreadId)
                    {
                        // Autre thread (worker natif) : il cède son tour.
                        System.Threading.Interlocked.Increment(ref DecodePool.SkippedBusy);
                        return false;
                    }

                    // Main Thread : attente bornée, puis Process sans verrou.
                    if (!System.Threading.Monitor.TryEnter(gate, DecodePool.MainWaitMs))
                    {
                        System.Threading.Interlocked.Increment(ref DecodePool.SkippedBusy);
                        return true;
                    }
                }

                // The holder of the lock may already have processed the entry. The lock is
                // released here because __state is still null, so the finalizer will not release
                // it.
                if (__instance.processed) { System.Threading.Monitor.Exit(gate); return false; }
                __state = gate;
                return true;
            }
            catch (Exception ex)
            {
                // On an unexpected failure, Process runs unlocked. __state is null, so the
                // finalizer releases nothing.
                System.Threading.Interlocked.Increment(ref DecodePool.Exceptions);
                Log.Error("decode lock unavailable (" + ex.Message + ") — native Process not locked");
                __state = null;
                return true;
            }
        }

        /// <summary>
        /// Relâche le verrou quoi qu'il arrive, et avale l'exception de Process
        /// en marquant l'image en échec.
        /// </summary>
        internal static Exception ProcessFinalizer(ImageLoaderThreaded.QueuedImage __instance, object __state, Exception __exception)
        {
            // Harmony runs finalizers after Process in every case, including when it threw or was
            // skipped. __state is non-null only when ProcessPrefix kept the lock.
            if (__state != null)
            {
                try { System.Threading.Monitor.Exit(__state); } catch (Exception) { }
            }
            if (__exception != null)
            {
                System.Threading.Interlocked.Increment(ref DecodePool.Exceptions);
                Log.Error("Process threw (exception swallowed to avoid blocking the queue): " + __exception.Message);

                // The entry is marked as processed with an error so that it can leave the queue
                // and is not retried at the head forever.
                if (__instance != null)
                {
                    // Marquée traitée en échec : PostProcess la retire de la file.
                    try { __instance.hadError = true; __instance.processed = true; }
                    catch (Exception) { }
                }
            }
            // Returning null from a Harmony finalizer suppresses the exception, so it never
            // reaches the caller of Process.
            return null;
        }

        /// <summary>
        /// Avale l'exception de <c>ProcessImageQueueThreaded</c> pour garder le
        /// thread du chargeur en vie.
        /// </summary>
        internal static Exception ProcessQueueThreadedFinalizer(Exception __exception)
        {
            if (__exception != null)
            {
                System.Threading.Interlocked.Increment(ref DecodePool.Exceptions);
                Log.Error("MTTask threw (exception swallowed to keep the thread alive): " + __exception.Message);
            }
            // Returning null swallows the exception so that it never propagates out of
            // ProcessImageQueueThreaded.
            return null;
        }
    }
}
