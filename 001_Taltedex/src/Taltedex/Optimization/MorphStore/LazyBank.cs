using System;
using System.Collections.Generic;
using HarmonyLib;
using MVR.FileManagement;
using SimpleJSON;
using UnityEngine;

namespace Taltedex.Optimization.MorphStore
{
    /// <summary>
    /// Shared across every bank and reached from Harmony postfixes, so all of its state is static;
    /// the methods that mutate a bank refuse to run off the main thread once that thread is
    /// captured.
    /// </summary>
    internal static class LazyBank
    {
        /// <summary>
        /// Picks which store index Resolve searches: ByUid, ByName or ByDisplayName.
        /// </summary>
        internal enum Key
        {
            Uid,
            Name,
            DisplayName
        }

        // --- field access to DAZMorphBank by reflection
        private static readonly AccessTools.FieldRef<DAZMorphBank, List<DAZMorph>> BankMorphs =
            AccessTools.FieldRefAccess<DAZMorphBank, List<DAZMorph>>("_morphs");
        /// <summary>
        /// Each name must match a private field of VaM's bank classes exactly. These refs are the
        /// only way into the live maps and lists that Insert and DemandActivate keep in step.
        /// </summary>
        private static readonly AccessTools.FieldRef<DAZMorphBank, List<DAZMorph>> BankUnactivated =
            AccessTools.FieldRefAccess<DAZMorphBank, List<DAZMorph>>("_unactivatedMorphs");
        private static readonly AccessTools.FieldRef<DAZMorphBank, Dictionary<string, DAZMorph>> BankByName =
            AccessTools.FieldRefAccess<DAZMorphBank, Dictionary<string, DAZMorph>>("_morphsByName");
        private static readonly AccessTools.FieldRef<DAZMorphBank, Dictionary<string, DAZMorph>> BankByUid =
            AccessTools.FieldRefAccess<DAZMorphBank, Dictionary<string, DAZMorph>>("_morphsByUid");
        private static readonly AccessTools.FieldRef<DAZMorphBank, Dictionary<string, DAZMorph>> BankByDisplay =
            AccessTools.FieldRefAccess<DAZMorphBank, Dictionary<string, DAZMorph>>("_morphsByDisplayName");
        private static readonly AccessTools.FieldRef<DAZMorphBank, Dictionary<string, string>> BankToRegion =
            AccessTools.FieldRefAccess<DAZMorphBank, Dictionary<string, string>>("_morphToRegionName");
        private static readonly AccessTools.FieldRef<DAZMorphSubBank, Dictionary<string, DAZMorph>> SubByName =
            AccessTools.FieldRefAccess<DAZMorphSubBank, Dictionary<string, DAZMorph>>("_morphsByName");
        private static readonly AccessTools.FieldRef<DAZMorphSubBank, Dictionary<string, DAZMorph>> SubByUid =
            AccessTools.FieldRefAccess<DAZMorphSubBank, Dictionary<string, DAZMorph>>("_morphsByUid");
        private static readonly AccessTools.FieldRef<DAZMorphSubBank, List<DAZMorph>> SubCombined =
            AccessTools.FieldRefAccess<DAZMorphSubBank, List<DAZMorph>>("_combinedMorphs");
        private static readonly AccessTools.FieldRef<DAZMorphSubBank, bool> SubAddedPackage =
            AccessTools.FieldRefAccess<DAZMorphSubBank, bool>("_addedPackage");
        private static readonly AccessTools.FieldRef<DAZMorphSubBank, bool> SubAddedRuntime =
            AccessTools.FieldRefAccess<DAZMorphSubBank, bool>("_addedRuntime");
        /// <summary>
        /// Set by DemandActivate exactly as the bank's own demand activation would set it.
        /// </summary>
        private static readonly AccessTools.FieldRef<DAZMorphBank, bool> BankDemandDirty =
            AccessTools.FieldRefAccess<DAZMorphBank, bool>("demandActivatedMorphsDirty");

        // Reentrancy guards:
        // a morph may reference another morph (formula), which may be absent —
        // unguarded recursion is a stack overflow.
        private static readonly Dictionary<string, DAZMorph> InProgress =
            new Dictionary<string, DAZMorph>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by store uid and filled only by Report: once a uid fails on any path, it is never
        /// retried, whichever key kind later points to it.
        /// </summary>
        private static readonly HashSet<string> FailedUids =
            new HashSet<string>(StringComparer.Ordinal);
        // Disabled store entries already materialized, per bank, by uid: they stay out
        // of the bank maps, so the cache-first lookups find them here.
        private static readonly Dictionary<DAZMorphBank, Dictionary<string, DAZMorph>> Disabled =
            new Dictionary<DAZMorphBank, Dictionary<string, DAZMorph>>();

        // Useful stats
        internal static long Materialized;
        internal static long Misses;
        internal static long Cycles;
        internal static long Reused;              // lookups served by an already-live morph (no duplicate, no file read)
        internal static long OffThreadRefusals;   // materializations refused outside the main thread (see Resolve)
        internal static long MissesOtherBank;     // uid misses from ANOTHER bank's store (clothing/plugin banks) — normal, not an incident
        internal static long FailNoFile;          // store matches a uid, but VaM cannot provide the .vmi/.vmb (package absent)
        internal static long FailNoDeltas;        // store missing the deltas path for this uid
        internal static long FailNoJson;          // VaM file present, but no JSON readable
        internal static long FailRejected;        // VaM's own add logic refused (numDeltas/min/max)
        internal static long FailException;       // exception during materialization
        /// <summary>
        /// Throttle counters: each is post-incremented per event, so only the first 15 (or 10)
        /// events are logged, while the counter itself keeps counting.
        /// </summary>
        private static int _reportedFail;
        private static int _reportedMissUid;      // incidents reported for an in-folder uid miss (throttled separately)
        private static int _reportedOk;
        /// <summary>Managed id of VaM's main thread, recorded once from MorphStorePlugin.Enable (see CaptureMainThread). Materializations on any other thread are refused. 0 = not captured: no restriction enforced.</summary>
        private static int _mainThreadId;

        /// <summary>Must be called from VaM's main thread (MorphStorePlugin.Enable).</summary>
        internal static void CaptureMainThread()
        {
            _mainThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>
        /// Does the uid belong to this lookup's bank? Uids are
        /// "Author.Package.Version:/<authorFolder>/..."; the bank's
        /// autoImportFolder names the folders it scans. A miss on a uid
        /// outside that folder is normal (every plugin has its own bank);
        /// a miss on a uid INSIDE it is a genuine incident worth reporting.
        /// </summary>
        private static bool BelongsToBank(string uid, string folder)
        {
            // Example: uid "A.B.1:/F/x.vmi" with folder "F" gives rel "F/x.vmi", which is in the
            // bank. With folder "G" it is not. A uid without ":/" is compared whole.
            if (string.IsNullOrEmpty(uid) || string.IsNullOrEmpty(folder))
            {
                return true; // cannot tell: report, as before
            }
            int pkg = uid.IndexOf(":/", StringComparison.Ordinal);
            string rel = pkg >= 0 ? uid.Substring(pkg + 2) : uid;
            // The appended "/" stops folder "F" from matching "FF/x.vmi". The comparison ignores
            // case.
            return rel.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>True when Resolve may run here. Off-thread requests are refused rather than materialized: a second thread must not mutate the banks.</summary>
        private static bool OnMainThread()
        {
            if (_mainThreadId == 0)
            {
                return true; // never captured: do not second-guess the host
            }
            if (System.Threading.Thread.CurrentThread.ManagedThreadId == _mainThreadId)
            {
                return true;
            }
            // Counted here, so every refused call to Resolve or ResolveForDisplay is counted
            // exactly once.
            OffThreadRefusals++;
            return false;
        }

        /// <summary>
        /// Materializes a morph if it lives in the store and is not yet in
        /// the bank, also instantiating its base morphs. Returns null if
        /// not in the store (normal vanilla path — null preserved).
        /// </summary>
        public static DAZMorph Resolve(DAZMorphBank bank, string key, Key kind)
        {
            if (bank == null || string.IsNullOrEmpty(key))
            {
                return null;
            }
            if (!OnMainThread())
            {
                return null; // main-thread only: see OnMainThread
            }

            string folder = bank.autoImportFolder;
            if (string.IsNullOrEmpty(folder))
            {
                return null;
            }

            DAZMorph live;
            // A key being materialized goes to the instance directly (reentrancy guard).
            if (InProgress.TryGetValue(key, out live))
            {
                Cycles++;
                return live; // non-null: Resolve is post-fix only
            }

            MorphStoreReader.Bucket bucket = MorphStorePlugin.Store == null
                ? null
                : MorphStorePlugin.Store.ForFolder(folder);
            if (bucket == null)
            {
                Misses++;
                return null;
            }

            MorphStoreReader.Row row = null;
            switch (kind)
            {
                case Key.Uid: bucket.ByUid.TryGetValue(key, out row); break;
                case Key.Name: bucket.ByName.TryGetValue(key, out row); break;
                case Key.DisplayName: bucket.ByDisplayName.TryGetValue(key, out row); break;
            }
            if (row == null)
            {
                Misses++;
                // A uid miss on a uid belonging to ANOTHER bank's folder is
                // normal (clothing bank, a plugin's own bank): the store
                // carries all folders. Only a miss inside THIS bank's own
                // folder is a genuine incident.
                if (kind == Key.Uid)
                {
                    if (BelongsToBank(key, folder))
                    {
                        if (_reportedMissUid++ < 15)
                        {
                            Log.Warn("UID lookup with no store entry: " + key + "  (bank " + folder + ")");
                        }
                    }
                    else
                    {
                        MissesOtherBank++;
                    }
                }
                return null;
            }

            // Uses row.Uid, not key, so a name or display-name lookup of a morph that already
            // failed also stops here.
            if (FailedUids.Contains(row.Uid))
            {
                return null; // already attempted (and logged) on a previous code path
            }

            // Cache-first: a morph already materialized is reused (no duplicate, no file read).
            Dictionary<string, DAZMorph> byUid = BankByUid(bank);
            DAZMorph cached;
            if (byUid != null && byUid.TryGetValue(row.Uid, out cached) && cached != null)
            {
                Reused++;
                // A cached demand-loaded morph may still be deferred; this step activates it the
                // way a fresh materialization would be activated.
                DemandActivate(bank, cached);
                return cached;
            }
            Dictionary<string, DAZMorph> disabled;
            // Disabled morphs never reach the bank maps, so only this map prevents building them
            // again. They are returned without demand activation.
            if (Disabled.TryGetValue(bank, out disabled) && disabled.TryGetValue(row.Uid, out cached))
            {
                Reused++;
                return cached;
            }

            return Materialize(bank, row, true);
        }

        /// <summary>
        /// Display-side resolution by uid: returns the morph the bank already
        /// holds, else materializes it from the store.
        /// Display-only: no DemandActivate.
        /// </summary>
        public static DAZMorph ResolveForDisplay(DAZMorphBank bank, string uid)
        {
            if (bank == null || string.IsNullOrEmpty(uid))
            {
                return null;
            }
            if (!OnMainThread())
            {
                return null; // main-thread only, same reasons as Resolve
            }
            Dictionary<string, DAZMorph> byUid = BankByUid(bank);
            DAZMorph native;
            // The raw uid is checked against the bank first, before the store is consulted. Unlike
            // Resolve, there is no reentrancy check here.
            if (byUid != null && byUid.TryGetValue(uid, out native))
            {
                return native;
            }
            string folder = bank.autoImportFolder;
            if (string.IsNullOrEmpty(folder))
            {
                return null;
            }
            MorphStoreReader.Bucket bucket = MorphStorePlugin.Store == null
                ? null
                : MorphStorePlugin.Store.ForFolder(folder);
            if (bucket == null)
            {
                Misses++;
                return null;
            }
            MorphStoreReader.Row row;
            if (!bucket.ByUid.TryGetValue(uid, out row))
            {
                Misses++;
                return null; // not ours: named-morph lookups are native territory
            }
            if (FailedUids.Contains(row.Uid))
            {
                return null;
            }
            Dictionary<string, DAZMorph> disabled;
            if (Disabled.TryGetValue(bank, out disabled) && disabled.TryGetValue(row.Uid, out native))
            {
                return native;
            }
            // demandActivate false: a demand-loaded morph built here stays in the deferred list
            // until ActivateForUse or DemandActivate moves it.
            return Materialize(bank, row, false);
        }

        private static DAZMorph Materialize(DAZMorphBank bank, MorphStoreReader.Row row, bool demandActivate)
        {
            FileEntry fe = FileManager.GetFileEntry(row.Uid, false);
            if (fe == null)
            {
                FailNoFile++;
                Report("fichier introuvable", row, row.Uid);
                return null;
            }

            // Assumes a four-character extension on the uid. Example: "A.B.1:/F/x.vmi" becomes
            // "A.B.1:/F/x.vmb".
            string deltasPath = row.Uid.Substring(0, row.Uid.Length - 4) + ".vmb";
            FileEntry deltasEntry = FileManager.GetFileEntry(deltasPath, false);
            if (deltasEntry == null && fe.Path != null)
            {
                // Fallback: the deltas file next to the resolved meta file.
                deltasEntry = FileManager.GetFileEntry(fe.Path.Replace(".vmi", ".vmb"), false);
            }
            if (deltasEntry == null)
            {
                FailNoDeltas++;
                Report("deltas introuvables", row, deltasPath);
                return null;
            }

            JSONNode json;
            // ReadMeta can throw while parsing. A throw is counted and reported as unreadable
            // JSON, the same as a null result.
            try
            {
                json = ReadMeta(fe);
            }
            catch (Exception)
            {
                json = null; // unreadable or malformed: no JSON readable either
            }
            if (json == null)
            {
                FailNoJson++;
                Report("json illisible", row, null);
                return null;
            }

            // Materialization identical to DAZMorphBank.RefreshPackageMorphs /
            // RefreshRuntimeMorphs. The bank has no "insert one morph into the
            // live maps" entry point — the registration below mirrors VaM's own
            // maintenance (morphSubBank branch, demand split).
            DAZMorph dm = new DAZMorph();
            dm.morphBank = bank;
            dm.LoadMetaFromJSON(json);
            dm.visible = true;
            dm.isRuntime = true;
            dm.isDemandLoaded = row.DemandLoaded;

            VarFileEntry varEntry = fe as VarFileEntry;
            if (varEntry != null)
            {
                dm.isInPackage = true;
                dm.packageUid = varEntry.Package.Uid;
                dm.packageLicense = varEntry.Package.LicenseType;
                dm.isLatestVersion = varEntry.Package.isNewestEnabledVersion;
                dm.version = "v" + varEntry.Package.Version.ToString();
            }
            else
            {
                dm.isInPackage = false;
                dm.packageUid = null;
                dm.packageLicense = null;
                dm.isLatestVersion = true;
                dm.version = null;
            }

            dm.metaLoadPath = fe.Path;
            dm.isTransient = false;
            dm.deltasLoadPath = deltasEntry.Path;
            dm.uid = fe.Uid;

            // Reentrancy guard: register BEFORE AddMorphUsingSubBanks, which
            // notably instantiates the base morphs of a formula.
            InProgress[dm.uid] = dm;
            if (!string.IsNullOrEmpty(dm.morphName)) { InProgress[dm.morphName] = dm; }
            string display = dm.resolvedDisplayName;
            if (!string.IsNullOrEmpty(display)) { InProgress[display] = dm; }
            try
            {
                if (!bank.AddMorphUsingSubBanks(dm))
                {
                    // VaM-side refusal (numDeltas/min/max) — we do not rewrite it.
                    FailRejected++;
                    Report("rejete par AddMorphUsingSubBanks", row,
                        "numDeltas=" + dm.numDeltas + " min=" + dm.min + " max=" + dm.max + " display=" + display);
                    return null;
                }
                Insert(bank, dm);
            }
            catch (Exception e)
            {
                FailException++;
                Report("exception", row, e.GetType().Name + " : " + e.Message);
                return null;
            }
            finally
            {
                // Removal uses the same three keys that were registered. display is captured once,
                // so both sides see the same string.
                InProgress.Remove(dm.uid);
                if (!string.IsNullOrEmpty(dm.morphName)) { InProgress.Remove(dm.morphName); }
                if (!string.IsNullOrEmpty(display)) { InProgress.Remove(display); }
            }

            // Reached only on success. Failures are counted in their own Fail* counters instead.
            Materialized++;
            if (_reportedOk++ < 10)
            {
                Log.Info("materialized on demand: " + dm.uid);
            }
            // Example: logs at the 100th, 200th and later multiples of 100 successful
            // materializations.
            if (Materialized % 100 == 0)
            {
                Log.Info(Materialized + " morphs materialized (store misses: " + Misses + ")");
            }

            if (demandActivate)
            {
                DemandActivate(bank, dm);
            }
            return dm;
        }

        /// <summary>Moves a demand-loaded morph that is not yet activated from the
        /// bank's deferred list into its active list, so the UI views see it.</summary>
        internal static void ActivateForUse(DAZMorph dm)
        {
            if (dm == null || dm.morphBank == null)
            {
                return;
            }
            if (!dm.isDemandLoaded || dm.isDemandActivated)
            {
                return;
            }
            DAZMorphBank bank = dm.morphBank;
            dm.isDemandActivated = true;
            List<DAZMorph> unactivated = BankUnactivated(bank);
            if (unactivated != null) { unactivated.Remove(dm); }
            List<DAZMorph> active = BankMorphs(bank);
            if (active != null && !active.Contains(dm)) { active.Add(dm); }
        }

        /// <summary>
        /// Inserts a materialized morph into the bank — a mirror of
        /// the registration at the tail of DAZMorphBank.RefreshPackageMorphs /
        /// RefreshRuntimeMorphs, plus the morphToRegionName maintenance.
        /// </summary>
        private static void Insert(DAZMorphBank bank, DAZMorph dm)
        {
            DAZMorphSubBank sub = dm.morphSubBank;
            // The sub-bank registration runs even for disabled morphs, because it comes before the
            // disable check.
            if (sub != null)
            {
                Dictionary<string, DAZMorph> sn = SubByName(sub);
                Dictionary<string, DAZMorph> su = SubByUid(sub);
                List<DAZMorph> sc = SubCombined(sub);
                // A key that is already present keeps its existing morph, here and in the bank
                // maps below: the first morph registered under a name wins.
                if (sn != null && !string.IsNullOrEmpty(dm.morphName) && !sn.ContainsKey(dm.morphName)) { sn.Add(dm.morphName, dm); }
                if (su != null && !su.ContainsKey(dm.uid)) { su.Add(dm.uid, dm); }
                // Appended without a duplicate check, unlike the maps above.
                if (sc != null) { sc.Add(dm); }
                // Forces the subbank cache rebuild on the next read.
                SubAddedPackage(sub) = false;
                SubAddedRuntime(sub) = false;
            }

            // A disabled store entry is constructed (base morphs instantiated)
            // but NEVER enters the active lists nor the bank maps: Disabled keeps it.
            if (dm.disable)
            {
                Dictionary<string, DAZMorph> disabled;
                if (!Disabled.TryGetValue(bank, out disabled))
                {
                    disabled = new Dictionary<string, DAZMorph>(StringComparer.Ordinal);
                    Disabled.Add(bank, disabled);
                }
                disabled[dm.uid] = dm;
                return;
            }

            // Demand split: a deferred morph goes to the unactivated list and waits for
            // DemandActivate; any other morph goes straight to the active list.
            List<DAZMorph> morphs = dm.isDemandLoaded && !dm.isDemandActivated
                ? BankUnactivated(bank)
                : BankMorphs(bank);
            if (morphs != null)
            {
                morphs.Add(dm);
            }

            Dictionary<string, DAZMorph> byUid = BankByUid(bank);
            if (byUid != null && !byUid.ContainsKey(dm.uid)) { byUid.Add(dm.uid, dm); }
            Dictionary<string, DAZMorph> byName = BankByName(bank);
            if (byName != null && !string.IsNullOrEmpty(dm.morphName) && !byName.ContainsKey(dm.morphName)) { byName.Add(dm.morphName, dm); }
            string display = dm.resolvedDisplayName;
            Dictionary<string, DAZMorph> byDisplay = BankByDisplay(bank);
            if (byDisplay != null && !string.IsNullOrEmpty(display) && !byDisplay.ContainsKey(display)) { byDisplay.Add(display, dm); }
            Dictionary<string, string> toRegion = BankToRegion(bank);
            if (toRegion != null && !string.IsNullOrEmpty(dm.morphName) && !toRegion.ContainsKey(dm.morphName))
            {
                toRegion.Add(dm.morphName, dm.resolvedRegionName);
            }
        }

        /// <summary>Mirror of DAZMorphBank.DemandActivateMorph.</summary>
        private static void DemandActivate(DAZMorphBank bank, DAZMorph dm)
        {
            if (!dm.isDemandLoaded || dm.isDemandActivated)
            {
                return;
            }
            // Init runs after morphBank is set and before the morph is flagged activated or moved,
            // matching the order used by the bank's own method.
            dm.morphBank = bank;
            dm.Init();
            dm.isDemandActivated = true;
            BankDemandDirty(bank) = true;

            List<DAZMorph> unactivated = BankUnactivated(bank);
            if (unactivated != null)
            {
                unactivated.Remove(dm);
            }
            List<DAZMorph> active = BankMorphs(bank);
            if (active != null && !active.Contains(dm))
            {
                active.Add(dm);
            }
        }

        private static void Report(string cause, MorphStoreReader.Row row, string detail)
        {
            // Added even when the warning is throttled. Every failure path in Materialize ends
            // here.
            FailedUids.Add(row.Uid);
            if (_reportedFail++ < 15)
            {
                Log.Warn("materialization FAILED [" + cause + "] " + row.Uid + (string.IsNullOrEmpty(detail) ? string.Empty : " — " + detail));
            }
        }

        /// <summary>Same file-access path as VaM's ReadMorphSettings.</summary>
        private static JSONNode ReadMeta(FileEntry fe)
        {
            VarFileEntry ve = fe as VarFileEntry;
            if (ve != null)
            {
                // A package's JSON cache is preferred over reading the file. A null cache entry
                // falls through to the text read.
                JSONNode cached = ve.Package.GetJSONCache(ve.InternalSlashPath);
                if (cached != null)
                {
                    return cached;
                }
            }
            string text = FileManager.ReadAllText(fe);
            // An empty or missing file text yields null, which the caller counts as unreadable
            // JSON.
            return string.IsNullOrEmpty(text) ? null : JSON.Parse(text);
        }
    }
}
