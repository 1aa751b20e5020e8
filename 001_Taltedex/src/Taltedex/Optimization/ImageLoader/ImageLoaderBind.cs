using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using MVR.FileManagement;

namespace Taltedex.Optimization.ImageLoader
{
    /// <summary>
    /// Accès à la file d'images, et le prefix qui remplace
    /// <c>ImageLoaderThreaded.Update()</c>.
    ///
    /// <para><c>ImageLoaderThreaded.Update()</c> ne finalise la file qu'une entrée
    /// par appel. Ce prefix rejoue la même séquence native (démarrage des
    /// threads, post-traitement, prétraitement), mais verse plusieurs entrées de
    /// la file dans la même frame, dans la limite d'un budget de temps et d'un
    /// plafond d'entrées. Les atlas, les URL et les images absentes du cache
    /// disque restent au worker natif.</para>
    /// </summary>
    internal static class ImageLoaderBind
    {
        /// <summary>
        /// Plain ++ counters, incremented only on the Update prefix path in this file.
        /// </summary>
        internal static long DrainedCached;
        internal static long HandedToWorker;
        internal static long FaultedEvictions;

        /// <summary>
        /// Defaults only. ImageLoaderPlugin.Enable overwrites the first two with its config values,
        /// raised to at least 1.
        /// </summary>
        internal static int BudgetMs = 8;
        internal static int MaxPerFrame = 128;
        internal static int PrefetchWindow = 24;

        private static readonly Type T = typeof(ImageLoaderThreaded);
        private static readonly Type TQueued = typeof(ImageLoaderThreaded.QueuedImage);
        /// <summary>
        /// Looked up by name. If the lookup fails, F_working and F_resetEvent are null as well, and
        /// Ready is false.
        /// </summary>
        private static readonly Type TTask = AccessTools.Inner(T, "ImageLoaderTaskInfo");
        private static readonly MethodInfo M_StartThreads = AccessTools.Method(T, "StartThreads");
        private static readonly MethodInfo M_Preprocess = AccessTools.Method(T, "PreprocessImageQueue");
        private static readonly MethodInfo M_PostProcess = AccessTools.Method(T, "PostProcessImageQueue");
        private static readonly MethodInfo M_GetDiskCachePath = AccessTools.Method(TQueued, "GetDiskCachePath");
        private static readonly FieldInfo F_task = AccessTools.Field(T, "imageLoaderTask");
        private static readonly FieldInfo F_queued = AccessTools.Field(T, "queuedImages");
        private static readonly FieldInfo F_working = TTask != null ? AccessTools.Field(TTask, "working") : null;
        private static readonly FieldInfo F_resetEvent = TTask != null ? AccessTools.Field(TTask, "resetEvent") : null;

        /// <summary>
        /// Every reflected member must resolve, because PumpPrefix and NativeStep invoke them
        /// without null checks.
        /// </summary>
        internal static bool Ready
        {
            get
            {
                return TQueued != null && TTask != null
                    && M_StartThreads != null && M_Preprocess != null
                    && M_PostProcess != null && M_GetDiskCachePath != null
                    && F_task != null && F_queued != null
                    && F_working != null && F_resetEvent != null;
            }
        }

        /// <summary>
        /// Both exit paths return false, so the native Update never runs while this prefix is
        /// installed.
        /// </summary>
        internal static bool PumpPrefix(ImageLoaderThreaded __instance)
        {
            try
            {
                // La méthode native, à l'identique, AVANT ses finalisations.
                M_StartThreads.Invoke(__instance, null);

                object task = F_task.GetValue(__instance);
                // While the worker flag is set, the queue belongs to the native worker: no
                // post-processing and no preprocessing this frame.
                if (task != null && (bool)F_working.GetValue(task))
                    return false;                    // le MT travaille : ne pas toucher à la file

                // Vide le résultat du lot précédent avant qu'il ne soit écrasé.
                M_PostProcess.Invoke(__instance, null);

                var queue = (LinkedList<ImageLoaderThreaded.QueuedImage>)F_queued.GetValue(__instance);

                // Runs before the loop so the pool is already decoding entries behind the head
                // while the head is finalized.
                Prefetch(queue);

                var sw = Stopwatch.StartNew();
                int done = 0;
                // With the defaults, the loop stops after 128 entries or 8 ms, whichever comes
                // first. Time is checked only between entries, so one slow Process can overrun the
                // budget.
                while (queue != null && queue.Count > 0 && done < MaxPerFrame
                       && sw.ElapsedMilliseconds < BudgetMs)
                {
                    M_Preprocess.Invoke(__instance, null);

                    if (queue.Count == 0) break;     // le prétraitement peut vider la file

                    var front = queue.First.Value;
                    if (front == null) break;

                    try
                    {
                        // Canceled entries do not count toward MaxPerFrame. A long run of them is
                        // bounded only by the time budget.
                        if (front.cancel)
                        {
                            DecodePool.Forget(front);
                            queue.RemoveFirst();     // jamais traitée : purge brute
                            continue;
                        }
                        if (front.processed)
                        {
                            // Déjà traitée par le pool : on applique le RÉSULTAT.
                            DecodePool.Forget(front);
                            M_PostProcess.Invoke(__instance, null);
                            done++;
                            DrainedCached++;
                            continue;
                        }

                        // After a hand-off, the worker flag stays set, so the next Update returns
                        // at the working check.
                        if (string.IsNullOrEmpty(front.imgPath) || IsHttp(front.imgPath) || !DiskCacheReady(front))
                        {
                            // Atlas, URL ou image absente du cache disque : laissée
                            // au worker natif, réveillé ici.
                            F_working.SetValue(task, true);
                            ((AutoResetEvent)F_resetEvent.GetValue(task)).Set();
                            HandedToWorker++;
                            // The queue now belongs to the worker, so the loop must not touch it
                            // again this frame.
                            break;
                        }

                        // Image en cache disque : traitée sur le Main Thread, sous
                        // le verrou de sa clé. TryEnter et non Enter : le Main
                        // Thread ne se bloque jamais sur un verrou tenu par un
                        // worker ; l'entrée est alors rendue au worker natif.
                        if (!TryProcessOnMainThread(front))
                        {
                            F_working.SetValue(task, true);
                            ((AutoResetEvent)F_resetEvent.GetValue(task)).Set();
                            break;
                        }
                        if (!front.processed)
                        {
                            // Non finalisée : rendue au worker natif, réveillé
                            // par Set() pour qu'il ne dorme pas sur resetEvent.
                            F_working.SetValue(task, true);
                            ((AutoResetEvent)F_resetEvent.GetValue(task)).Set();
                            break;
                        }
                        DecodePool.Forget(front);
                        M_PostProcess.Invoke(__instance, null);
                        done++;
                        DrainedCached++;
                    }
                    catch (Exception itemEx)
                    {
                        // Sans ce garde, le MÊME front restait en tête de file et
                        // relevait à chaque frame. Pour l'entrée lue (`front`) :
                        // on finalise l'échec PUIS on purge.
                        FinalizeFaultedFront(__instance, queue, front, itemEx);
                        // After a fault, the rest of the queue waits until the next frame.
                        break;
                    }
                }

                return false;                        // jamais la méthode native
            }
            catch (Exception ex)
            {
                // Le repli logue aussi : un bug qui désactive ce prefix DOIT se voir.
                LogFaultThrottled("pompe en exception, repli natif : " + ex);
                // The fallback runs only a single native step, not the batch drain.
                try
                {
                    // Repli : une étape de la séquence native.
                    NativeStep(__instance);
                }
                catch { }
                return false;
            }
        }

        /// <summary>
        /// Finalise en échec l'entrée de tête qui a levé pendant le drainage,
        /// puis la purge si <c>PostProcessImageQueue</c> n'y parvient pas.
        /// </summary>
        private static void FinalizeFaultedFront(ImageLoaderThreaded loader,
            LinkedList<ImageLoaderThreaded.QueuedImage> queue,
            ImageLoaderThreaded.QueuedImage front, Exception e)
        {
            // The entry is marked failed and processed first, so that PostProcess treats it as
            // finished.
            try { front.hadError = true; front.processed = true; } catch {}
            try { DecodePool.Forget(front); } catch {}

            // PostProcess d'abord : voie nominale. S'il relève encore (entrée
            // réellement corrompue), on purge en direct, sinon l'entrée resterait
            // en tête de file.
            bool nominal = false;
            try { M_PostProcess.Invoke(loader, null); nominal = true; } catch {}
            if (!nominal)
            {
                try
                {
                    // The entry is removed only while it is still the head, so a different head is
                    // never dropped.
                    if (queue != null && queue.First != null && ReferenceEquals(queue.First.Value, front))
                        queue.RemoveFirst();
                }
                catch {}
            }
            FaultedEvictions++;
            LogFaultThrottled("image en echec finalisee : " + Describe(e));
        }

        private static string Describe(Exception e)
        {
            // Invoke emballe la cause dans une TargetInvocationException : sans
            // l'INNER, la vraie cause reste invisible.
            var inner = e.InnerException;
            return inner != null ? inner.GetType().Name + ": " + inner.Message : e.Message;
        }

        /// <summary>
        /// Ne noie pas le log : au-delà de 8 lignes d'erreur, les suivantes
        /// sont tues.
        /// </summary>
        private static int _faultLogs;
        private const int MaxFaultLogs = 8;

        /// <summary>
        /// Calls 1 to 7 log normally, call 8 logs with the suppression note, and call 9 onward is
        /// silent. The counter is never reset.
        /// </summary>
        private static void LogFaultThrottled(string msg)
        {
            _faultLogs++;
            if (_faultLogs < MaxFaultLogs) Log.Error(msg);
            else if (_faultLogs == MaxFaultLogs) Log.Error(msg + "  [subsequent pump logs suppressed]");
        }

        /// <summary>
        /// Single-step equivalent of the native Update, used when the pump itself threw.
        /// </summary>
        private static void NativeStep(ImageLoaderThreaded self)
        {
            // Séquence native : démarrage, sortie immédiate SANS toucher à la queue
            // pendant que le MT travaille, post-traitement, puis réveil du MT
            // seulement si la file n'est pas vide.
            M_StartThreads.Invoke(self, null);

            object task = F_task.GetValue(self);
            if (task != null && (bool)F_working.GetValue(task))
                return;                              // le MT travaille : ne pas toucher à la queue

            M_PostProcess.Invoke(self, null);

            var queue = (LinkedList<ImageLoaderThreaded.QueuedImage>)F_queued.GetValue(self);
            // The worker is woken only when there is something to process, matching the native
            // order: preprocess, then set the flag, then signal.
            if (queue != null && queue.Count > 0)
            {
                M_Preprocess.Invoke(self, null);
                F_working.SetValue(task, true);
                ((AutoResetEvent)F_resetEvent.GetValue(task)).Set();
            }
        }

        /// <summary>
        /// Any path starting with "http" in any case matches, including "https".
        /// </summary>
        private static bool IsHttp(string imgPath)
            => imgPath != null
            && imgPath.StartsWith("http", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Confie au pool de décodage le front de la file et les entrées qui le
        /// suivent, jusqu'à <see cref="PrefetchWindow"/> entrées. La file étant
        /// finalisée dans l'ordre, une entrée déjà décodée par le pool est
        /// appliquée telle quelle en atteignant la tête.
        /// </summary>
        private static void Prefetch(LinkedList<ImageLoaderThreaded.QueuedImage> queue)
        {
            if (!DecodePool.Enabled || queue == null || queue.Count == 0) return;

            // The window counts every node visited, including the ones skipped. With the default
            // of 24, at most 24 nodes are inspected, even if half of them are canceled.
            int window = 0;
            LinkedListNode<ImageLoaderThreaded.QueuedImage> node = queue.First;
            while (node != null && window < PrefetchWindow)
            {
                var qi = node.Value;
                // The node is advanced before dispatch, so the walk does not depend on the entry
                // staying in the queue.
                node = node.Next;
                window++;

                if (qi == null || qi.cancel || qi.processed) continue;

                // Atlas (chemin vide) et URL : aucun fichier local à décoder.
                if (string.IsNullOrEmpty(qi.imgPath) || IsHttp(qi.imgPath)) continue;

                DecodePool.Dispatch(qi);
            }
        }

        /// <summary>
        /// Traite l'ENTRÉE DE TÊTE sur le Main Thread. <c>true</c> si elle est
        /// traitée, <c>false</c> si le verrou de sa clé est retenu par un worker.
        /// </summary>
        private static bool TryProcessOnMainThread(ImageLoaderThreaded.QueuedImage front)
        {
            // Without the pool, Process is called directly and no key lock is taken.
            if (!DecodePool.Enabled)
            {
                front.Process();
                return true;
            }

            // Uses the same key fallback as ProcessPrefix, so the main thread and the workers
            // contend on one lock object per entry. Monitor is re-entrant, so the ProcessPrefix
            // patched onto Process re-enters this lock on the same thread without blocking.
            object gate = DecodePool.LockForKey(DecodePool.KnownKey(front) ?? DecodePool.KeyForPath(front.imgPath));
            // TryEnter sans attente : une image encore retenue par un worker est
            // rendue au worker natif, le Main Thread ne se bloque pas.
            if (!System.Threading.Monitor.TryEnter(gate))
                return false;
            try
            {
                // Checked again under the lock, because a pool worker may have finished this entry
                // after the loop read the processed flag.
                if (!front.processed) front.Process();
            }
            finally
            {
                System.Threading.Monitor.Exit(gate);
            }
            return true;
        }

        /// <summary>
        /// <c>True</c> si l'image et sa métadonnée sont déjà présentes dans le
        /// cache disque.
        /// </summary>
        private static bool DiskCacheReady(ImageLoaderThreaded.QueuedImage qi)
        {
            // With disk caching off, every image counts as not cached and goes to the native
            // worker.
            if (!CacheManager.CachingEnabled) return false;

            // Chemin du fichier en cache ; sans lui, l'image reste au worker natif.
            string cachedPath = (string)M_GetDiskCachePath.Invoke(qi, null);
            if (cachedPath == null) return false;

            bool image = FileManager.FileExists(cachedPath);
            if (image)
            {
                // The image file and the file at its path plus "meta" must both exist. An image
                // without its meta file still goes to the worker.
                bool meta = FileManager.FileExists(cachedPath + "meta");
                if (meta) return true;
            }
            return false;
        }
    }
}
