/*
 * Runs a BepInEx plugin that shows a custom overlay while the host application starts up and while
 * later scenes load. Awake binds the settings, builds the LoadingOverlay and installs Harmony
 * patches. The static handlers in LoadingPatches forward each hooked call through Plugin.Instance
 * into the overlay. Startup ends only after three steps in order: the package refresh starts, the
 * refresh completes, and SuperController.Start completes; Update then closes startup once nothing
 * is loading and the start-scene flag is clear. After startup, Update tracks scene activity,
 * applies the timeout and the toggle key, and shows and refreshes the overlay every frame.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using HarmonyLib;
using SimpleJSON;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.IO;

namespace Taltedex.UI
{
    [BepInPlugin(Guid, "Taltedex UI", Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake, so UnpatchSelf in OnDestroy removes only
        /// the patches made under this id.
        /// </summary>
        public const string Guid = "taltedex.ui";
        public const string Version = "0.5.4";
        /// <summary>
        /// Resolved relative to the game root by ResolveSceneBackgroundDirectory unless the
        /// configured path is rooted.
        /// </summary>
        internal const string DefaultBackgroundDirectory = "taltedex-background";
        // Name used before the rename; still scanned as a fallback if the new
        // folder is missing, so existing user setups keep working.
        internal const string LegacyBackgroundDirectory = "vb-background";

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this object; every
        /// patch handler checks it for null before forwarding.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;
        /// <summary>
        /// These accessors fall back to false or to a default while the entries are unbound, so
        /// they can be read before Awake has finished.
        /// </summary>
        internal bool HideOriginalPanelsEnabled => _hideOriginalPanels != null && _hideOriginalPanels.Value;
        internal bool ShowWhenIdleEnabled => _showWhenIdle != null && _showWhenIdle.Value;
        internal bool SceneInspectorEnabled => _sceneInspector != null && _sceneInspector.Value;
        /// <summary>
        /// Floored at 50 ms, so a configured 10 yields 50; an unbound entry yields 150.
        /// </summary>
        internal int RefreshMilliseconds => _refreshMs == null ? 150 : Math.Max(50, _refreshMs.Value);
        /// <summary>
        /// A negative setting is clamped to 0, which the timeout check in Update treats as no
        /// limit.
        /// </summary>
        internal float SceneOverlayMaxSeconds => _sceneOverlayMaxSeconds == null ? 180f : Math.Max(0f, _sceneOverlayMaxSeconds.Value);

        ConfigEntry<bool> _enabled;
        ConfigEntry<bool> _hideOriginalPanels;
        ConfigEntry<bool> _showWhenIdle;
        ConfigEntry<bool> _sceneInspector;
        ConfigEntry<KeyboardShortcut> _toggleKey;
        ConfigEntry<int> _refreshMs;
        ConfigEntry<int> _maxLogLines;
        ConfigEntry<float> _sceneOverlayMaxSeconds;
        ConfigEntry<string> _sceneBackgroundDirectory;

        LoadingOverlay _overlay;
        Harmony _harmony;
        /// <summary>
        /// Starts true and is cleared only once, in UpdateStartupState; nothing sets it back.
        /// </summary>
        bool _startupActive = true;
        /// <summary>
        /// These three flags record the startup steps; UpdateStartupState needs both the refresh
        /// and the controller steps before startup can end.
        /// </summary>
        bool _startupRefreshStarted;
        bool _startupRefreshCompleted;
        bool _startupControllerStarted;
        /// <summary>
        /// Unscaled-time deadline that keeps scene activity visible after loading stops; 0 cancels
        /// it.
        /// </summary>
        float _sceneVisibleUntil;
        float _sceneActivityStartedAt;
        bool _wasSceneLoading;
        /// <summary>
        /// True from the moment a post-startup load is seen until loading, pending image work and
        /// the grace window have all ended.
        /// </summary>
        bool _sceneActivityActive;
        /// <summary>
        /// Set by the toggle key outside any activity; it keeps the overlay open in the idle or
        /// inspector mode.
        /// </summary>
        bool _manualPinnedVisible;
        bool _manualDetailVisible;
        /// <summary>
        /// Set by Shift+toggle or by the timeout, and cleared when the current activity ends, so
        /// hiding lasts for one load only.
        /// </summary>
        bool _manualHiddenThisActivity;
        bool _sceneAutoHiddenByTimeout;
        /// <summary>
        /// Reflected private field of SuperController; if the lookup returns null, the end of
        /// startup does not wait on it.
        /// </summary>
        static readonly FieldInfo OnStartSceneField = AccessTools.Field(typeof(SuperController), "onStartScene");

        /// <summary>
        /// Every entry is bound before the Enabled check, so the settings exist even when the
        /// plugin stays inert. A disabled plugin returns before the overlay and the patches are
        /// created, leaving _overlay null, so Update and all forwarders return early.
        /// </summary>
        void Awake()
        {
            Instance = this;
            Log = Logger;
            _enabled = Config.Bind("General", "Enabled", true, "Enables the custom loading overlay. false = inert plugin.");
            _hideOriginalPanels = Config.Bind("General", "HideOriginalPanels", true, "Hides VaM's original panels while the custom overlay is visible.");
            _showWhenIdle = Config.Bind("General", "ShowWhenIdle", false, "Keeps the overlay visible even outside loading, useful for UI debugging.");
            _toggleKey = Config.Bind("General", "ToggleKey", new KeyboardShortcut(KeyCode.Q), "Key to show/hide the overlay on demand. Default Q.");
            _sceneInspector = Config.Bind("General", "SceneInspector", false, "What the toggle key opens outside loading. false (default) = Taltedex control panel (version, environment, plugins and module switches). true = the old scene inspector (atom list, lights, scene browser), kept for reference but no longer the default.");
            _refreshMs = Config.Bind("General", "RefreshMs", 150, "Overlay refresh rate in milliseconds.");
            _maxLogLines = Config.Bind("General", "MaxLogLines", 26, "Maximum number of lines in the boot console.");
            _sceneOverlayMaxSeconds = Config.Bind("General", "SceneOverlayMaxSeconds", 180f, "Max automatic display time for the scene overlay. 0 = no limit. Shift+Q always hides the current activity.");
            PluginPanel.BindConfig(Config);
            UiTreeDump.BindConfig(Config);
            SelectionMarker.BindConfig(Config);
            SelectionMarker.SetLog(Logger);
            _sceneBackgroundDirectory = Config.Bind("SceneLoading", "BackgroundDirectory", DefaultBackgroundDirectory, "Folder containing png/jpg/jpeg backgrounds used randomly during scene loading. Relative path = VaM root folder. Empty = taltedex-background (falls back to the old name vb-background if it still exists).");
            if (!_enabled.Value) { Logger.LogInfo("VaM Taltedex disabled."); return; }
            // Both limits are clamped again here, e.g. MaxLogLines 3 becomes 8 and RefreshMs 20
            // becomes 50.
            _overlay = new LoadingOverlay(Math.Max(50, _refreshMs.Value), Math.Max(8, _maxLogLines.Value), ResolveSceneBackgroundDirectory(_sceneBackgroundDirectory.Value));
            _overlay.AddBoot("ok", "BepInEx plugin loaded: " + "Taltedex-UI " + Version + " (git 6dc34776, 2026-08-03)");
            _overlay.AddBoot("ok", "Custom progress overlay online");
            _overlay.SetStartupStatus("Scanning package library");
            // Unsubscribed in OnDestroy.
            Application.logMessageReceived += RuntimeLog.OnUnityLog;
            // Must exist before the Patch calls below, because Patch uses _harmony; the overlay is
            // created first so each Patch can add a boot line.
            _harmony = new Harmony(Guid);
            Patch(AccessTools.TypeByName("MVR.FileManagement.FileManager"), "Refresh", Type.EmptyTypes, nameof(LoadingPatches.FileManagerRefreshPrefix), nameof(LoadingPatches.FileManagerRefreshPostfix));
            Patch(AccessTools.TypeByName("SuperController"), "Start", Type.EmptyTypes, null, nameof(LoadingPatches.SuperControllerStartPostfix));
            // Null args selects the method by name alone, with no parameter list.
            Patch(AccessTools.TypeByName("SuperController"), "LoadCo", null, nameof(LoadingPatches.LoadCoPrefix), null);
            Patch(AccessTools.TypeByName("SuperController"), "UpdateLoadingStatus", new[] { typeof(string) }, null, nameof(LoadingPatches.UpdateLoadingStatusPostfix));
            Patch(AccessTools.TypeByName("SuperController"), "IncrementLoadingSlider", Type.EmptyTypes, null, nameof(LoadingPatches.IncrementLoadingSliderPostfix));
            Patch(AccessTools.TypeByName("SuperController"), "CheckResumeSimulation", Type.EmptyTypes, null, nameof(LoadingPatches.CheckResumeSimulationPostfix));
            Patch(AccessTools.TypeByName("ImageLoaderThreaded"), "Update", Type.EmptyTypes, null, nameof(LoadingPatches.ImageLoaderUpdatePostfix));
            // QueueImage and QueueThumbnail share one postfix, so both kinds of request are
            // tracked alike.
            Patch(AccessTools.TypeByName("ImageLoaderThreaded"), "QueueImage", new[] { AccessTools.TypeByName("ImageLoaderThreaded+QueuedImage") }, null, nameof(LoadingPatches.ImageQueuePostfix));
            Patch(AccessTools.TypeByName("ImageLoaderThreaded"), "QueueThumbnail", new[] { AccessTools.TypeByName("ImageLoaderThreaded+QueuedImage") }, null, nameof(LoadingPatches.ImageQueuePostfix));
            Patch(AccessTools.TypeByName("ImageLoaderThreaded+QueuedImage"), "Process", Type.EmptyTypes, null, nameof(LoadingPatches.ImageProcessPostfix));
            // The prefix passes a count to the postfix through Harmony's __state for the same
            // call.
            Patch(AccessTools.TypeByName("DAZCharacterSelector"), "RestoreFromJSON", new[] { typeof(JSONClass), typeof(bool), typeof(bool), typeof(JSONArray), typeof(bool) }, nameof(LoadingPatches.DazCharacterRestorePrefix), nameof(LoadingPatches.DazCharacterRestorePostfix));
            Patch(AccessTools.TypeByName("URLAudioClipManager"), "QueueClip", new[] { typeof(string), typeof(string), typeof(bool) }, null, nameof(LoadingPatches.QueueClipPostfix));
            Patch(AccessTools.TypeByName("CustomUnityAssetLoader"), "DoLoadedCallbacks", Type.EmptyTypes, null, nameof(LoadingPatches.AssetLoadedPostfix));
            PluginPanel.Install(Logger);
            Logger.LogInfo("Taltedex UI " + Version + " (git 6dc34776, 2026-08-03) loaded. Progress overlay active.");
        }

        /// <summary>
        /// The order inside matters: the startup state is settled first, then the activity, the
        /// timeout and the toggle key, and only then the mode and visibility are chosen for this
        /// frame.
        /// </summary>
        void Update()
        {
            UiTreeDump.Tick();
            SelectionMarker.Tick();
            if (_overlay == null) return;
            bool sceneLoading = SuperController.singleton != null && SuperController.singleton.isLoading;
            // Runs before _startupActive is read, so the frame in which startup ends is already
            // handled as post-startup.
            UpdateStartupState(sceneLoading);
            bool startupLoading = _startupActive;
            // Catches a load that started without the LoadCo prefix having opened an activity.
            if (!startupLoading && !_sceneActivityActive && sceneLoading)
            {
                _sceneActivityActive = true;
                _sceneActivityStartedAt = Time.unscaledTime;
                _sceneAutoHiddenByTimeout = false;
                _overlay.BeginScene(SuperController.singleton != null ? SuperController.singleton.loadJson : null, false, ResolveSceneName(SuperController.singleton));
                _overlay.AddBoot("....", "Scene load detected after startup");
            }
            // After startup, an activity stays shown while loading, while the overlay reports
            // pending image work, or until _sceneVisibleUntil.
            bool autoActive = !startupLoading && _sceneActivityActive && (sceneLoading || _overlay.HasImageWork || Time.unscaledTime < _sceneVisibleUntil);
            // The activity closes only when loading has also stopped, so a load still in progress
            // keeps it open.
            if (!autoActive && _sceneActivityActive && !sceneLoading)
                _sceneActivityActive = false;
            bool currentActive = startupLoading || autoActive;
            // Example: with a limit of 180 and a start at t=10, the overlay hides at t>190 and
            // fires once per activity. autoActive stays true, so the mode remains Scene while
            // showOverlay turns false through _manualHiddenThisActivity.
            if (autoActive && !_sceneAutoHiddenByTimeout && SceneOverlayMaxSeconds > 0f &&
                Time.unscaledTime - _sceneActivityStartedAt > SceneOverlayMaxSeconds)
            {
                _sceneAutoHiddenByTimeout = true;
                _manualHiddenThisActivity = true;
                _manualDetailVisible = false;
                _sceneVisibleUntil = 0f;
                _overlay.AddBoot("warn", "Scene overlay auto-hidden after timeout");
            }
            // Clears the per-activity manual state so the next load is shown again.
            if (!currentActive)
            {
                _manualHiddenThisActivity = false;
                _manualDetailVisible = false;
            }

            HandleToggleKey(currentActive);

            OverlayMode idleMode = SceneInspectorEnabled ? OverlayMode.SceneInspector : OverlayMode.Environment;
            // Priority: scene activity, then startup, then a pinned idle panel; otherwise Idle.
            OverlayMode mode = autoActive ? OverlayMode.Scene : startupLoading ? OverlayMode.Startup : _manualPinnedVisible ? idleMode : OverlayMode.Idle;
            // ShowWhenIdle or a pin forces display; otherwise an active phase shows unless it was
            // hidden for this activity.
            bool showOverlay = _showWhenIdle.Value || _manualPinnedVisible || (currentActive && !_manualHiddenThisActivity);
            // Edge detection against the previous frame's isLoading value; _wasSceneLoading is
            // updated right after these branches.
            if (sceneLoading && !_wasSceneLoading)
            {
                if (startupLoading)
                    _overlay.SetStartupStatus("Loading startup scene");
                else
                {
                    _sceneActivityActive = true;
                    _sceneActivityStartedAt = Time.unscaledTime;
                    _sceneAutoHiddenByTimeout = false;
                    _overlay.AddBoot("....", "Scene load entered");
                }
            }
            else if (!sceneLoading && _wasSceneLoading)
            {
                if (startupLoading)
                {
                    _overlay.AddBoot("ok", "VaM bootstrap load completed");
                    _overlay.SetStartupStatus("VaM startup completed");
                }
                else
                {
                    _overlay.AddBoot("ok", "Scene load completed");
                    _overlay.ClearScene();
                    // A one-second grace window, so the overlay does not vanish the instant
                    // loading ends.
                    _sceneVisibleUntil = Time.unscaledTime + 1.0f;
                }
            }
            _wasSceneLoading = sceneLoading;

            // Runs every frame while the overlay shows, so panels turned back on by the game are
            // hidden again.
            if (showOverlay && _hideOriginalPanels.Value) HideOriginalPanels();
            _overlay.SetActive(showOverlay);
            _overlay.Refresh(mode, _manualDetailVisible);
        }

        /// <summary>
        /// Example: "Saves/scene/My Scene.json" gives "My Scene". The check dot &gt; 0 keeps a name
        /// that starts with a dot whole, and a null or empty name gives an empty string.
        /// </summary>
        static string ResolveSceneName(SuperController sc)
        {
            var s = sc != null ? sc.LoadedSceneName : null;
            if (string.IsNullOrEmpty(s)) return string.Empty;
            int slash = s.LastIndexOfAny(new[] { '/', '\\' });
            if (slash >= 0) s = s.Substring(slash + 1);
            int dot = s.LastIndexOf('.');
            if (dot > 0) s = s.Substring(0, dot);
            return s;
        }

        /// <summary>
        /// Empty input uses the default name and a rooted path is returned as is. A relative path
        /// is joined to the game root, or to the working directory when the root is empty. The
        /// legacy folder is tried only when the path equals the default name (case-insensitive) and
        /// that folder is missing; if neither folder exists, the new path is returned anyway.
        /// </summary>
        static string ResolveSceneBackgroundDirectory(string configuredPath)
        {
            string path = string.IsNullOrEmpty(configuredPath) ? DefaultBackgroundDirectory : configuredPath.Trim();
            if (Path.IsPathRooted(path)) return path;
            string gameRoot = BepInEx.Paths.GameRootPath;
            if (string.IsNullOrEmpty(gameRoot)) gameRoot = Directory.GetCurrentDirectory();
            string resolved = Path.Combine(gameRoot, path);
            if (!string.Equals(path, DefaultBackgroundDirectory, StringComparison.OrdinalIgnoreCase)
                || Directory.Exists(resolved))
                return resolved;
            // New default name with an existing old 'vb-background' folder →
            // keep using it so the rename does not silently drop backgrounds.
            string legacy = Path.Combine(gameRoot, LegacyBackgroundDirectory);
            if (Directory.Exists(legacy))
            {
                if (Log != null) Log.LogInfo("Backgrounds: folder '" + DefaultBackgroundDirectory + "' missing, falling back to old '" + LegacyBackgroundDirectory + "'. Rename it to lock in the new name.");
                return legacy;
            }
            return resolved;
        }

        /// <summary>
        /// Ignored while an InputField has focus, so typing the key into a text box does nothing.
        /// Only MainKey is tested, so any modifiers in the configured shortcut are not checked.
        /// </summary>
        void HandleToggleKey(bool currentActive)
        {
            if (IsTextInputFocused()) return;
            if (!Input.GetKeyDown(_toggleKey != null ? _toggleKey.Value.MainKey : KeyCode.Q)) return;
            bool overlayVisible = _overlay != null && _overlay.IsVisible;
            // During an active phase, Shift+key hides the overlay for this activity and the plain
            // key toggles the detail panel; either way the pin is untouched.
            if (currentActive)
            {
                bool hideCurrent = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                if (hideCurrent)
                {
                    _manualHiddenThisActivity = true;
                    _manualDetailVisible = false;
                    _overlay.AddBoot("info", "Overlay hidden for current load");
                }
                else
                {
                    _manualDetailVisible = !_manualDetailVisible;
                    _manualHiddenThisActivity = false;
                    _overlay.AddBoot("info", _manualDetailVisible ? "Manual detail panel visible" : "Manual detail panel hidden");
                }
                return;
            }

            // Outside activity, the decision uses the real visibility. When ShowWhenIdle keeps the
            // overlay up, a press only clears the pin and the overlay stays visible.
            if (overlayVisible)
            {
                _manualPinnedVisible = false;
                _manualDetailVisible = false;
                _manualHiddenThisActivity = false;
                _sceneVisibleUntil = 0f;
            }
            else
            {
                _manualPinnedVisible = true;
                _manualDetailVisible = false;
                _manualHiddenThisActivity = false;
                _overlay.AddBoot("info", "Overlay manually pinned visible");
            }
        }

        /// <summary>
        /// True only when the selected UI object carries a legacy UnityEngine.UI InputField.
        /// </summary>
        internal static bool IsTextInputFocused()
        {
            var current = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            return current != null && current.GetComponent<InputField>() != null;
        }

        /// <summary>
        /// Undoes what Awake set up; the null checks cover a plugin that stayed disabled.
        /// </summary>
        void OnDestroy()
        {
            PluginPanel.Uninstall();
            SelectionMarker.Destroy();
            if (_harmony != null) _harmony.UnpatchSelf();
            Application.logMessageReceived -= RuntimeLog.OnUnityLog;
            if (_overlay != null) _overlay.Destroy();
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Called from the LoadCo prefix. During startup it only updates the status text and sets a
        /// three-second window. Later it opens an activity that stays visible for at least three
        /// seconds, even if isLoading is never observed.
        /// </summary>
        internal void BeginSceneLoad(SuperController sc, bool loadMerge)
        {
            if (_overlay == null) return;
            if (_startupActive)
            {
                _sceneVisibleUntil = Time.unscaledTime + 3.0f;
                _overlay.SetStartupStatus("Loading startup scene");
                return;
            }
            _sceneActivityActive = true;
            _sceneActivityStartedAt = Time.unscaledTime;
            _sceneAutoHiddenByTimeout = false;
            _sceneVisibleUntil = Time.unscaledTime + 3.0f;
            _overlay.BeginScene(sc != null ? sc.loadJson : null, loadMerge, ResolveSceneName(sc));
        }
        /// <summary>
        /// Clears every manual flag at once; the overlay then follows the automatic phases only.
        /// </summary>
        internal void CloseManualPanel()
        {
            _manualPinnedVisible = false; _manualDetailVisible = false; _manualHiddenThisActivity = false;
        }
        /// <summary>
        /// These forwarders send each event to the startup or the scene view of the overlay,
        /// depending on the phase, and do nothing when the overlay was never created.
        /// </summary>
        internal void SetLoadingStatus(string txt) { if (_overlay != null) { if (_startupActive) _overlay.SetStartupStatus(txt); else _overlay.SetSceneStatus(txt); } }
        internal void SyncSceneProgress(SuperController sc) { if (_overlay != null) { if (_startupActive) _overlay.SyncStartupProgress(sc); else _overlay.SyncSceneProgress(sc); } }
        internal void SyncWaitReasons(SuperController sc) { if (_overlay != null) _overlay.SyncWaitReasons(sc); }
        internal void SyncImageProgress(ImageLoaderThreaded loader) { if (_overlay != null) _overlay.SyncImageProgress(loader); }
        internal void TrackQueuedImage(ImageLoaderThreaded.QueuedImage image) { if (_overlay != null) _overlay.TrackQueuedImage(image); }
        internal void TrackProcessedImage(ImageLoaderThreaded.QueuedImage image) { if (_overlay != null) _overlay.TrackProcessedImage(image); }
        internal void TrackSceneAudio(URLAudioClip clip) { if (_overlay != null) _overlay.TrackSceneAudio(clip); }
        internal void TrackAssetLoaded(object loader) { if (_overlay != null) _overlay.TrackAssetLoaded(loader); }
        /// <summary>
        /// Returns 0 without an overlay; that value comes back through __state to
        /// CompleteMorphRestore.
        /// </summary>
        internal int BeginMorphRestore(JSONClass jc) { return _overlay == null ? 0 : _overlay.BeginMorphRestore(jc); }
        internal void CompleteMorphRestore(int count) { if (_overlay != null) _overlay.CompleteMorphRestore(count); }

        /// <summary>
        /// Exceptions are logged as warnings, so a failure here, which may repeat every frame,
        /// never breaks Update.
        /// </summary>
        void HideOriginalPanels()
        {
            try
            {
                var sc = SuperController.singleton;
                if (sc != null)
                {
                    Hide(sc.loadingUI); Hide(sc.loadingUIAlt); Hide(sc.loadingGeometry); Hide(sc.waitTransform);
                }
                var loader = ImageLoaderThreaded.singleton;
                if (loader != null && loader.progressHUD != null) loader.progressHUD.SetActive(false);
            }
            catch (Exception e) { Logger.LogWarning("HideOriginalPanels failed: " + e.Message); }
        }

        static void Hide(Transform t)
        {
            // Deactivates only objects that are still active, which skips repeated SetActive calls
            // on every frame.
            if (t != null && t.gameObject.activeSelf) t.gameObject.SetActive(false);
        }

        /// <summary>
        /// Failures are logged and reported as boot lines but never thrown, so one missing type or
        /// method does not stop the patches that follow.
        /// </summary>
        void Patch(Type type, string method, Type[] args, string prefix, string postfix)
        {
            try
            {
                if (type == null) { Logger.LogWarning("Type not found for " + method); return; }
                // When args is given it must match the target's parameter types exactly, or the
                // lookup returns null and a warning is logged.
                var mi = args == null ? AccessTools.Method(type, method) : AccessTools.Method(type, method, args);
                if (mi == null) { Logger.LogWarning("Method not found: " + type.Name + "." + method); return; }
                HarmonyMethod pre = prefix != null ? new HarmonyMethod(typeof(LoadingPatches), prefix) : null;
                HarmonyMethod post = postfix != null ? new HarmonyMethod(typeof(LoadingPatches), postfix) : null;
                _harmony.Patch(mi, prefix: pre, postfix: post);
                Logger.LogInfo("Patched: " + type.Name + "." + method);
                if (_overlay != null) _overlay.AddBoot("ok", "Patched " + type.Name + "." + method);
            }
            catch (Exception e)
            {
                Logger.LogError("Patch failed " + method + ": " + e);
                if (_overlay != null) _overlay.AddBoot("fail", "Patch failed " + method + ": " + e.Message);
            }
        }

        /// <summary>
        /// Only the first refresh during startup counts; later refreshes are ignored by the
        /// _startupRefreshStarted guard.
        /// </summary>
        internal void BeginStartupRefresh()
        {
            if (!_startupActive || _startupRefreshStarted) return;
            _startupRefreshStarted = true;
            _overlay.SetStartupStatus("Scanning package library");
            _overlay.AddBoot("....", "Initial FileManager.Refresh started");
        }

        internal void CompleteStartupRefresh()
        {
            // Requires a matching start, so a refresh that finishes without its start being seen
            // does not advance startup.
            if (!_startupActive || !_startupRefreshStarted || _startupRefreshCompleted) return;
            _startupRefreshCompleted = true;
            _overlay.SetStartupStatus("Building catalogs");
            _overlay.AddBoot("ok", "Initial FileManager.Refresh completed");
        }

        /// <summary>
        /// If Start finishes before any refresh was observed, both refresh flags are forced on so
        /// that startup can still end.
        /// </summary>
        internal void CompleteControllerStart()
        {
            if (!_startupActive) return;
            if (!_startupRefreshCompleted)
            {
                _startupRefreshStarted = true;
                _startupRefreshCompleted = true;
                _overlay.AddBoot("warn", "Initial FileManager.Refresh completed before LoadingUI observed it");
            }
            _startupControllerStarted = true;
            _overlay.SetStartupStatus("Starting interface");
            _overlay.AddBoot("ok", "SuperController.Start completed");
        }

        void UpdateStartupState(bool sceneLoading)
        {
            // Startup ends only after the refresh and controller steps, with nothing loading and
            // the onStartScene field false; while that field is true, the status shows the startup
            // scene load.
            if (!_startupActive || !_startupRefreshCompleted || !_startupControllerStarted || sceneLoading) return;
            var sc = SuperController.singleton; if (sc != null && OnStartSceneField != null && (bool)OnStartSceneField.GetValue(sc)) { _overlay.SetStartupStatus("Loading startup scene"); return; } _startupActive = false; _overlay.AddBoot("ok", "VaM startup completed");
        }
    }

    /// <summary>
    /// Harmony binds these parameters by name, and __instance, __result and __state carry its
    /// special meanings. Each handler checks Plugin.Instance, because patched methods can run after
    /// the plugin is destroyed.
    /// </summary>
    static class LoadingPatches
    {
        public static void FileManagerRefreshPrefix()
        {
            if (Plugin.Instance != null) Plugin.Instance.BeginStartupRefresh();
        }
        public static void FileManagerRefreshPostfix()
        {
            if (Plugin.Instance != null) Plugin.Instance.CompleteStartupRefresh();
        }
        public static void SuperControllerStartPostfix()
        {
            if (Plugin.Instance != null) Plugin.Instance.CompleteControllerStart();
        }
        /// <summary>
        /// clearOnly is bound but not used; only loadMerge is passed on.
        /// </summary>
        public static void LoadCoPrefix(SuperController __instance, bool clearOnly, bool loadMerge)
        {
            if (Plugin.Instance != null) Plugin.Instance.BeginSceneLoad(__instance, loadMerge);
        }
        public static void UpdateLoadingStatusPostfix(string txt)
        {
            if (Plugin.Instance != null) Plugin.Instance.SetLoadingStatus(txt);
        }
        public static void IncrementLoadingSliderPostfix(SuperController __instance)
        {
            if (Plugin.Instance != null) Plugin.Instance.SyncSceneProgress(__instance);
        }
        public static void CheckResumeSimulationPostfix(SuperController __instance)
        {
            if (Plugin.Instance != null) Plugin.Instance.SyncWaitReasons(__instance);
        }
        public static void ImageLoaderUpdatePostfix(ImageLoaderThreaded __instance)
        {
            if (Plugin.Instance != null) Plugin.Instance.SyncImageProgress(__instance);
        }
        public static void ImageQueuePostfix(ImageLoaderThreaded.QueuedImage qi)
        {
            if (Plugin.Instance != null) Plugin.Instance.TrackQueuedImage(qi);
        }
        public static void ImageProcessPostfix(ImageLoaderThreaded.QueuedImage __instance)
        {
            if (Plugin.Instance != null) Plugin.Instance.TrackProcessedImage(__instance);
        }
        /// <summary>
        /// Only clips queued with fromRestore set are tracked as scene audio.
        /// </summary>
        public static void QueueClipPostfix(URLAudioClip __result, bool fromRestore)
        {
            if (fromRestore && Plugin.Instance != null) Plugin.Instance.TrackSceneAudio(__result);
        }
        public static void AssetLoadedPostfix(object __instance)
        {
            if (Plugin.Instance != null) Plugin.Instance.TrackAssetLoaded(__instance);
        }
        /// <summary>
        /// __state carries the count from BeginMorphRestore to the postfix of the same
        /// RestoreFromJSON call; it is 0 when no plugin exists.
        /// </summary>
        public static void DazCharacterRestorePrefix(JSONClass jc, ref int __state)
        {
            __state = Plugin.Instance != null ? Plugin.Instance.BeginMorphRestore(jc) : 0;
        }
        public static void DazCharacterRestorePostfix(int __state)
        {
            if (Plugin.Instance != null) Plugin.Instance.CompleteMorphRestore(__state);
        }
    }

    /// <summary>
    /// Key joins the package group and the path with "|", treating null as empty, e.g. a null group
    /// and the path "a/b" give "|a/b". InPackage is true only when PackageGroup is non-empty.
    /// </summary>
    sealed class Favorite
    {
        public string Label;
        public string PackageGroup;
        public string Path;
        public bool InPackage { get { return !string.IsNullOrEmpty(PackageGroup); } }
        public string Key { get { return (PackageGroup ?? string.Empty) + "|" + (Path ?? string.Empty); } }
    }
} // namespace Taltedex.UI
