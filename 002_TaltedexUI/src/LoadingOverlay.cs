/*
 * Builds a screen-space overlay in code and shows one of four views on it: the startup console,
 * scene-load progress counters, a panel of plugin and option switches, and a scene inspector with
 * a paged scene list. The constructor creates every node once. After that, callers push status
 * text, VaM progress values and image, audio, asset and morph events, which go to a
 * SceneLoadTracker. Refresh(mode, detail) then switches nodes on or off and rebuilds the texts.
 * Setters and UI callbacks share the _dirty flag, which forces the next Refresh to rebuild.
 * BeginScene should come before the tracking calls of a load, and Destroy ends the overlay's use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using SimpleJSON;
using UnityEngine;
using UnityEngine.UI;

namespace Taltedex.UI
{
    /// <summary>
    /// Chooses what Refresh shows. In Idle no title, body, view or console is active, so only the
    /// shade and the empty panel remain while the root is visible.
    /// </summary>
    internal enum OverlayMode
    {
        Idle,
        Startup,
        Scene,
        Environment,
        SceneInspector
    }

    // The overlay on its own screen-space canvas: startup console, scene load progress,
    // the control panel (Environment) and the scene inspector. Plugin feeds it from its
    // patches and calls Refresh every frame; the texts are rebuilt at most every refreshMs.
    internal sealed class LoadingOverlay
    {
        /// <summary>
        /// This is both the page size of the catalog and the number of scene rows built in the
        /// constructor; ItemAt relies on the two matching.
        /// </summary>
        private const int ScenesPerPage = 8;
        /// <summary>
        /// The reflected fields can be null if the member is not found; SyncImageProgress and
        /// SyncWaitReasons check for this and fall back to 0 and null.
        /// </summary>
        private static readonly FieldInfo QueuedImagesField = AccessTools.Field(typeof(ImageLoaderThreaded), "queuedImages");
        private static readonly FieldInfo WaitFlagsField = AccessTools.Field(typeof(SuperController), "waitResumeSimulationFlags");
        /// <summary>
        /// A single static generator, shared by every instance, used to pick a random background
        /// file.
        /// </summary>
        private static readonly System.Random Pick = new System.Random();

        private readonly float _refreshSeconds;
        private readonly int _maxLogLines;
        private readonly string _backgroundDirectory;
        private readonly SceneLoadTracker _tracker = new SceneLoadTracker();
        /// <summary>
        /// Boot console lines, capped at _maxLogLines by dropping the oldest.
        /// </summary>
        private readonly List<string> _boot = new List<string>();
        private readonly PagedCatalogState _catalog = new PagedCatalogState(ScenesPerPage);
        /// <summary>
        /// One entry per toggle row in the switch list, refilled whenever BuildSwitches rebuilds
        /// the list.
        /// </summary>
        private readonly List<SwitchRow> _switches = new List<SwitchRow>();
        private readonly List<SceneRow> _sceneRows = new List<SceneRow>();
        private readonly Font _font;

        private GameObject _root, _environment, _inspector, _close;
        private RawImage _background;
        private Texture2D _backgroundTexture;
        private Text _title, _body, _console, _runtime, _environmentInfo, _environmentFooter, _atoms, _pageLabel, _catalogStatus;
        private Transform _switchList;
        /// <summary>
        /// A signature of the registry's shape from the last build; BuildSwitches compares against
        /// it to skip rebuilding.
        /// </summary>
        private string _switchLayout;
        /// <summary>
        /// True while RefreshEnvironment writes Toggle.isOn, so the toggle listeners do not write
        /// those values back to the registry.
        /// </summary>
        private bool _syncing;
        /// <summary>
        /// Starts true so the first visible Refresh always builds the texts.
        /// </summary>
        private bool _dirty = true;
        private float _nextRefresh;
        /// <summary>
        /// The mode and detail flag of the last rebuild; a change in either bypasses the refresh
        /// throttle.
        /// </summary>
        private OverlayMode _lastMode;
        private bool _lastDetail;

        private string _startupStatus = string.Empty;
        private string _sceneStatus = string.Empty;
        private string _sceneName = string.Empty;
        private List<AsyncFlag> _waitFlags;
        /// <summary>
        /// A value of -1 means no progress is known, and ProgressLine then prints no line.
        /// </summary>
        private float _startupProgress = -1f;
        private float _sceneProgress = -1f;
        private int _imageQueue;

        /// <summary>
        /// Links one UI toggle to its registry switch; Detail is the text shown after on/off in the
        /// state label.
        /// </summary>
        private sealed class SwitchRow
        {
            public Toggle Toggle;
            public Text State;
            public TaltedexRegistry.Switch Target;
            public string Detail;
        }

        private sealed class SceneRow
        {
            public GameObject Root;
            public Text Title;
            public Text Meta;
        }

        /// <summary>
        /// refreshMs becomes seconds, so 250 gives a 0.25 s throttle. Nodes created here are later
        /// only shown, hidden or retexted; only the switch list is rebuilt.
        /// </summary>
        public LoadingOverlay(int refreshMs, int maxLogLines, string backgroundDirectory)
        {
            _refreshSeconds = refreshMs / 1000f;
            _maxLogLines = maxLogLines;
            _backgroundDirectory = backgroundDirectory;
            _font = Resources.GetBuiltinResource<Font>("Arial.ttf");

            _root = new GameObject("TaltedexLoadingOverlay");
            Canvas canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this canvas above screen-space canvases with lower
            // orders.
            canvas.sortingOrder = 32000;
            CanvasScaler scaler = _root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // Without a raycaster the buttons, toggles and search field on this canvas would get
            // no pointer input.
            _root.AddComponent<GraphicRaycaster>();

            Image shade = Node(_root.transform, "shade").AddComponent<Image>();
            shade.color = new Color(0.03f, 0.04f, 0.05f, 0.94f);
            Place(shade.rectTransform, 0f, 0f, 1f, 1f);
            // Starts hidden; Refresh shows it only in Scene mode and only once a texture has been
            // loaded.
            _background = Node(_root.transform, "background").AddComponent<RawImage>();
            Place(_background.rectTransform, 0f, 0f, 1f, 1f);
            _background.gameObject.SetActive(false);

            GameObject panel = Node(_root.transform, "panel");
            panel.AddComponent<Image>().color = new Color(0.05f, 0.06f, 0.08f, 0.85f);
            // The panel spans 4–62 % of the screen width and 4–96 % of its height.
            Place(panel.GetComponent<RectTransform>(), 0.04f, 0.04f, 0.62f, 0.96f);
            Column(panel);
            _title = AddText(panel.transform, "title", 30);
            _body = AddText(panel.transform, "body", 20);

            _environment = Node(panel.transform, "environment");
            Column(_environment);
            _environmentInfo = AddText(_environment.transform, "info", 18);
            GameObject list = Node(_environment.transform, "switches");
            Column(list);
            _switchList = list.transform;
            _environmentFooter = AddText(_environment.transform, "footer", 18);

            _inspector = Node(panel.transform, "inspector");
            Column(_inspector);
            _atoms = AddText(_inspector.transform, "atoms", 16);
            GameObject field = Node(_inspector.transform, "search");
            Image fieldBack = field.AddComponent<Image>();
            fieldBack.color = new Color(0.14f, 0.16f, 0.2f, 1f);
            field.AddComponent<LayoutElement>().preferredHeight = 30f;
            Text fieldText = AddText(field.transform, "text", 18);
            Place(fieldText.rectTransform, 0f, 0f, 1f, 1f);
            // Every edit of the query refilters the catalog and marks the texts for rebuild.
            InputField search = field.AddComponent<InputField>();
            search.targetGraphic = fieldBack;
            search.textComponent = fieldText;
            search.onValueChanged.AddListener(delegate(string query) { _catalog.SetQuery(query); _dirty = true; });
            GameObject pager = Row(_inspector.transform, "pager");
            AddButton(pager.transform, "Prev", delegate { _catalog.StepPage(-1); _dirty = true; });
            _pageLabel = AddText(pager.transform, "page", 18);
            AddButton(pager.transform, "Next", delegate { _catalog.StepPage(1); _dirty = true; });
            _catalogStatus = AddText(_inspector.transform, "status", 16);
            for (int i = 0; i < ScenesPerPage; i++)
            {
                // The per-iteration copy is needed because a C# for-loop variable is shared across
                // iterations; each lambda capturing i directly would see its final value, 8.
                int slot = i;
                GameObject row = Row(_inspector.transform, "scene" + i);
                Button button = AddButton(row.transform, string.Empty, delegate { LoadScene(slot); });
                button.GetComponent<LayoutElement>().preferredWidth = 420f;
                // The Title is the button's own label, found by GetComponentInChildren, so the
                // scene title is shown on the clickable part of the row.
                _sceneRows.Add(new SceneRow { Root = row, Title = button.GetComponentInChildren<Text>(), Meta = AddText(row.transform, "meta", 16) });
            }

            _close = AddButton(panel.transform, "Close", delegate
            {
                if (Plugin.Instance != null) Plugin.Instance.CloseManualPanel();
            }).gameObject;
            _console = AddText(panel.transform, "console", 16);
            _runtime = AddText(panel.transform, "runtime", 16);
            _runtime.color = new Color(1f, 0.75f, 0.45f, 1f);
        }

        /// <summary>
        /// False after Destroy, because _root is cleared there.
        /// </summary>
        public bool IsVisible { get { return _root != null && _root.activeSelf; } }

        /// <summary>
        /// True only while VaM's queue holds images and the tracker has counted more queued images
        /// than processed ones.
        /// </summary>
        public bool HasImageWork { get { return _imageQueue > 0 && _tracker.QueuedImageCount > _tracker.ProcessedImageCount; } }

        public void SetActive(bool visible)
        {
            // The early return skips redundant toggling and keeps _dirty unchanged when visibility
            // does not change.
            if (_root == null || _root.activeSelf == visible) return;
            _root.SetActive(visible);
            _dirty = true;
        }

        public void Destroy()
        {
            // The background texture was created by hand and belongs to no GameObject, so
            // destroying _root would not free it.
            if (_backgroundTexture != null) UnityEngine.Object.Destroy(_backgroundTexture);
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _backgroundTexture = null;
            _root = null;
            IconBank.Release();
        }

        public void AddBoot(string status, string text)
        {
            // With maxLogLines 3, adding a fourth line drops the first; with 0 or less the list is
            // emptied after each add.
            _boot.Add("[" + status + "] " + text);
            while (_boot.Count > _maxLogLines) _boot.RemoveAt(0);
            _dirty = true;
        }

        public void SetStartupStatus(string status) { _startupStatus = status ?? string.Empty; _dirty = true; }

        public void SetSceneStatus(string status)
        {
            // This does not set _dirty, so a new scene status appears at the next timed refresh
            // rather than at once.
            _sceneStatus = status ?? string.Empty;
            _tracker.TrackStatus(status);
        }

        public void SyncStartupProgress(SuperController sc) { _startupProgress = Progress(sc); }
        public void SyncSceneProgress(SuperController sc) { _sceneProgress = Progress(sc); }

        // What VaM's simulation is still held back by: its wait flags, named when the scene text is built.
        public void SyncWaitReasons(SuperController sc)
        {
            // Keeps a reference to the list read by reflection; SceneText reads it later and names
            // each flag whose Raised is false.
            _waitFlags = sc != null && WaitFlagsField != null ? WaitFlagsField.GetValue(sc) as List<AsyncFlag> : null;
        }

        public void SyncImageProgress(ImageLoaderThreaded loader)
        {
            System.Collections.ICollection queue = loader != null && QueuedImagesField != null
                ? QueuedImagesField.GetValue(loader) as System.Collections.ICollection : null;
            _imageQueue = queue != null ? queue.Count : 0;
        }

        public void TrackQueuedImage(ImageLoaderThreaded.QueuedImage image) { _tracker.QueueImage(image); }
        public void TrackProcessedImage(ImageLoaderThreaded.QueuedImage image) { _tracker.ProcessImage(image); }
        public void TrackSceneAudio(URLAudioClip clip) { _tracker.TrackAudioClip(clip); }
        public void TrackAssetLoaded(object loader) { _tracker.TrackAssetLoaded(loader); }
        /// <summary>
        /// The returned count is meant to be passed back to CompleteMorphRestore when that restore
        /// finishes.
        /// </summary>
        public int BeginMorphRestore(JSONClass jc) { return _tracker.BeginMorphRestore(jc); }
        public void CompleteMorphRestore(int count) { _tracker.CompleteMorphRestore(count); }

        /// <summary>
        /// Resets the tracker for the new scene JSON and clears progress to unknown until the next
        /// SyncSceneProgress. It also replaces the background with a new random pick.
        /// </summary>
        public void BeginScene(JSONNode json, bool merge, string name)
        {
            _tracker.Begin(json);
            _sceneName = name ?? string.Empty;
            _sceneStatus = merge ? "Merging scene" : "Loading scene";
            _sceneProgress = -1f;
            PickBackground();
            _dirty = true;
        }

        public void ClearScene()
        {
            _tracker.CompleteScene();
            _sceneStatus = "Scene load completed";
            _dirty = true;
        }

        /// <summary>
        /// A call is skipped when nothing is dirty, mode and detail are unchanged and the throttle
        /// time has not passed. For example, with 0.25 s and a rebuild at 1.0 s, calls until 1.25 s
        /// do nothing.
        /// </summary>
        public void Refresh(OverlayMode mode, bool detail)
        {
            if (!IsVisible) return;
            if (!_dirty && mode == _lastMode && detail == _lastDetail && Time.unscaledTime < _nextRefresh) return;
            // The catalog is loaded only when the inspector is entered, so its list stays a
            // snapshot until the inspector is opened again. This check must run before _lastMode
            // is updated.
            if (mode == OverlayMode.SceneInspector && _lastMode != mode) LoadCatalog();
            _dirty = false;
            _lastMode = mode;
            _lastDetail = detail;
            _nextRefresh = Time.unscaledTime + _refreshSeconds;

            _title.gameObject.SetActive(mode != OverlayMode.Idle);
            _body.gameObject.SetActive(mode == OverlayMode.Startup || mode == OverlayMode.Scene);
            _environment.SetActive(mode == OverlayMode.Environment);
            _inspector.SetActive(mode == OverlayMode.SceneInspector);
            _close.SetActive(mode == OverlayMode.Environment || mode == OverlayMode.SceneInspector);
            // The console shows in Startup always and in Scene only with detail, but its text is
            // rebuilt on every refresh whatever the mode.
            _console.gameObject.SetActive(mode == OverlayMode.Startup || (mode == OverlayMode.Scene && detail));
            _runtime.gameObject.SetActive(mode == OverlayMode.Scene && detail);
            _background.gameObject.SetActive(mode == OverlayMode.Scene && _backgroundTexture != null);
            _console.text = string.Join("\n", _boot.ToArray());

            switch (mode)
            {
                case OverlayMode.Startup:
                    _title.text = "TALTEDEX · VaM startup";
                    _body.text = _startupStatus + ProgressLine(_startupProgress);
                    break;
                case OverlayMode.Scene:
                    _title.text = "Scene " + _sceneName;
                    _body.text = SceneText();
                    _runtime.text = "Runtime log: " + RuntimeLog.Count + " warnings/errors\n" + string.Join("\n", RuntimeLog.Lines.ToArray());
                    break;
                case OverlayMode.Environment:
                    _title.text = "TALTEDEX CONTROL PANEL";
                    RefreshEnvironment();
                    break;
                case OverlayMode.SceneInspector:
                    _title.text = "SCENE INSPECTOR";
                    RefreshInspector();
                    break;
            }
        }

        /// <summary>
        /// Appends one "done / total" line per tracked category under the status and progress, then
        /// the image queue and any wait flags still lowered.
        /// </summary>
        private string SceneText()
        {
            SceneLoadTracker t = _tracker;
            StringBuilder sb = new StringBuilder(_sceneStatus);
            sb.Append(ProgressLine(_sceneProgress));
            Count(sb, "Atoms", t.RestoredAtomCount, t.AtomCount);
            Count(sb, "Persons", t.RestoredPersonCount, t.PersonCount);
            Count(sb, "Objects", t.RestoredObjectCount, t.ObjectCount);
            // The total is the larger of the texture count and queued count; with 10 textures and
            // 14 queued the line reads "/ 14".
            Count(sb, "Images", t.ProcessedImageCount, Math.Max(t.TextureCount, t.QueuedImageCount));
            sb.Append("  (cached " + t.CachedImageCount + ", cold " + t.ColdImageCount + ")");
            Count(sb, "Morphs", t.CompletedMorphs, t.MorphCount);
            Count(sb, "Sounds", t.LoadedSoundCount, t.SoundCount);
            Count(sb, "Bundles", t.LoadedBundleCount, t.BundleCount);
            if (_imageQueue > 0) sb.Append("\nImage queue " + _imageQueue);
            List<string> waits = new List<string>();
            if (_waitFlags != null)
                foreach (AsyncFlag flag in _waitFlags) if (!flag.Raised) waits.Add(flag.Name);
            if (waits.Count > 0) sb.Append("\nWaiting on " + string.Join(", ", waits.ToArray()));
            return sb.ToString();
        }

        private static void Count(StringBuilder sb, string label, int done, int total)
        {
            // Done is clamped to total, so 12 done of 10 prints "10 / 10".
            sb.Append("\n" + label + " " + Math.Min(done, total) + " / " + total);
        }

        private static string ProgressLine(float progress)
        {
            // A progress of 0.456 prints "Progress 46%"; a negative value prints nothing.
            return progress < 0f ? string.Empty : "\nProgress " + Mathf.RoundToInt(progress * 100f) + "%";
        }

        // VaM's own loading slider.
        private static float Progress(SuperController sc)
        {
            // A maximum of 0 or less gives -1 (unknown); otherwise 3 of 8 gives 0.375, clamped
            // into 0–1.
            if (sc == null || sc.loadingProgressMax <= 0) return -1f;
            return Mathf.Clamp01((float)sc.loadingProgress / sc.loadingProgressMax);
        }

        /// <summary>
        /// Captures an environment snapshot, writes the info block, then syncs every switch row and
        /// the pending-change footer.
        /// </summary>
        private void RefreshEnvironment()
        {
            TaltedexEnvironment.RequestSceneScan(false);
            TaltedexEnvironment.Snapshot s = TaltedexEnvironment.Capture();
            // A negative scene count means the count is not ready, so only the scan status is
            // shown; TrimEnd drops the trailing space when that status is empty.
            string scenes = s.Scenes < 0 ? s.ScenesStatus
                : (TaltedexEnvironment.FormatCount(s.Scenes) + " (" + TaltedexEnvironment.FormatCount(s.ScenesInPackages) + " in packages) " + s.ScenesStatus).TrimEnd();
            _environmentInfo.text = "Taltedex UI " + Plugin.Version
                + "\nPackages " + TaltedexEnvironment.FormatCount(s.Packages) + " (" + TaltedexEnvironment.FormatCount(s.PackagesEnabled) + " enabled)"
                + "\nScenes " + scenes
                + "\nAtoms " + TaltedexEnvironment.FormatCount(s.Atoms) + " (" + TaltedexEnvironment.FormatCount(s.Persons) + " persons)"
                + "\nCurrent scene " + (s.CurrentScene.Length > 0 ? s.CurrentScene : "none")
                + "\nMemory managed " + TaltedexEnvironment.FormatBytes(s.ManagedBytes) + ", working set " + TaltedexEnvironment.FormatBytes(s.WorkingSetBytes)
                + "\nUptime " + TaltedexEnvironment.FormatDuration(s.Uptime)
                + "\nCache " + TaltedexEnvironment.FormatCount(s.CacheFiles) + " files, " + TaltedexEnvironment.FormatBytes(s.CacheBytes) + " (" + s.CacheDirectory + ")";

            // The registry is built before BuildSwitches reads its plugin and group lists.
            TaltedexRegistry.EnsureBuilt();
            BuildSwitches();
            _syncing = true;
            for (int i = 0; i < _switches.Count; i++)
            {
                SwitchRow row = _switches[i];
                row.Toggle.isOn = row.Target.Value;
                row.State.text = (row.Target.Value ? "on" : "off") + row.Detail + (row.Target.Pending ? "  · applies at next startup" : string.Empty);
            }
            _syncing = false;
            int pending = TaltedexRegistry.PendingCount();
            _environmentFooter.text = (pending > 0 ? pending + " change(s) pending: restart VaM" : string.Empty)
                + (TaltedexRegistry.VersionMismatch() ? "\nWarning: Taltedex plugin versions differ" : string.Empty);
        }

        // The plugin and option rows are rebuilt only when the registry's shape changes.
        private void BuildSwitches()
        {
            // Only the plugin count and each group's heading and row count form the signature,
            // e.g. "3|Loading4". A change that keeps these the same keeps the old rows.
            StringBuilder layout = new StringBuilder(TaltedexRegistry.Plugins.Count.ToString());
            foreach (TaltedexRegistry.OptionGroup group in TaltedexRegistry.Groups) layout.Append("|" + group.Heading + group.Rows.Count);
            if (layout.ToString() == _switchLayout) return;
            _switchLayout = layout.ToString();
            for (int i = _switchList.childCount - 1; i >= 0; i--)
            {
                GameObject child = _switchList.GetChild(i).gameObject;
                // Destroy takes effect only at the end of the frame, so the child is deactivated
                // first to leave the layout at once.
                child.SetActive(false);
                UnityEngine.Object.Destroy(child);
            }
            _switches.Clear();
            AddText(_switchList, "plugins", 20).text = "PLUGINS";
            foreach (TaltedexRegistry.PluginRow plugin in TaltedexRegistry.Plugins)
            {
                string detail = "  " + plugin.Version + "  " + plugin.FileName;
                // A plugin without a switch gets a plain text line; an option without one is left
                // out of the list.
                if (plugin.Toggle != null) AddSwitch(plugin.Name, plugin.Toggle, detail);
                else AddText(_switchList, "plugin", 18).text = plugin.Name + detail;
            }
            foreach (TaltedexRegistry.OptionGroup group in TaltedexRegistry.Groups)
            {
                AddText(_switchList, "group", 20).text = group.Heading;
                foreach (TaltedexRegistry.OptionRow option in group.Rows)
                {
                    if (option.Toggle != null)
                        AddSwitch(option.Label, option.Toggle, (option.Runtime.Length > 0 ? " · " + option.Runtime : string.Empty) + "  " + option.Summary);
                }
            }
        }

        /// <summary>
        /// The check image is the toggle's graphic, so it is visible only while the toggle is on.
        /// </summary>
        private void AddSwitch(string label, TaltedexRegistry.Switch target, string detail)
        {
            GameObject row = Row(_switchList, "switch");
            GameObject box = Node(row.transform, label);
            Image back = box.AddComponent<Image>();
            back.color = new Color(0.14f, 0.16f, 0.2f, 1f);
            box.AddComponent<LayoutElement>().preferredWidth = 300f;
            Image check = Node(box.transform, "check").AddComponent<Image>();
            check.color = new Color(0.35f, 0.8f, 0.55f, 1f);
            Place(check.rectTransform, 0f, 0.15f, 0.07f, 0.85f);
            Text text = AddText(box.transform, "label", 18);
            text.text = label;
            Place(text.rectTransform, 0.1f, 0f, 1f, 1f);
            Toggle toggle = box.AddComponent<Toggle>();
            toggle.targetGraphic = back;
            toggle.graphic = check;
            SwitchRow switchRow = new SwitchRow { Toggle = toggle, State = AddText(row.transform, "state", 16), Target = target, Detail = detail };
            // isOn is set before the listener is added, so this first assignment does not call
            // Target.Set.
            toggle.isOn = target.Value;
            toggle.onValueChanged.AddListener(delegate(bool on)
            {
                if (_syncing) return;
                switchRow.Target.Set(on);
                _dirty = true;
            });
            _switches.Add(switchRow);
        }

        /// <summary>
        /// Lists every non-null atom with its on/off state. Atoms whose type contains "Light", in
        /// any case, are listed a second time under LIGHTS, then the current page of scenes is
        /// shown.
        /// </summary>
        private void RefreshInspector()
        {
            StringBuilder atoms = new StringBuilder();
            StringBuilder lights = new StringBuilder();
            int atomCount = 0, lightCount = 0;
            List<Atom> list = SuperController.singleton != null ? SuperController.singleton.GetAtoms() : null;
            if (list != null)
            {
                foreach (Atom atom in list)
                {
                    if (atom == null) continue;
                    string line = "\n  " + atom.uid + "  " + atom.type + "  " + (atom.on ? "on" : "off");
                    atoms.Append(line);
                    atomCount++;
                    if (atom.type != null && atom.type.IndexOf("Light", StringComparison.OrdinalIgnoreCase) >= 0) { lights.Append(line); lightCount++; }
                }
            }
            _atoms.text = "ATOMS (" + atomCount + ")" + atoms + "\nLIGHTS (" + lightCount + ")" + lights + "\nSCENES";
            // Page is zero-based and shown one-based, e.g. page index 0 of 3 reads "page 1 / 3".
            _pageLabel.text = "page " + (_catalog.Page + 1) + " / " + _catalog.TotalPages;
            _catalogStatus.text = _catalog.Status + (_catalog.Query.Length > 0 ? ", " + _catalog.Filtered.Count + " match" : string.Empty);
            for (int i = 0; i < _sceneRows.Count; i++)
            {
                CatalogItem item = ItemAt(i);
                // Rows past the end of the filtered list are hidden rather than cleared.
                _sceneRows[i].Root.SetActive(item != null);
                if (item == null) continue;
                _sceneRows[i].Title.text = item.Title;
                _sceneRows[i].Meta.text = item.Badge + "  " + item.Author + "  " + item.PackageName + " " + item.Version + "  " + item.SizeLabel;
            }
        }

        private void LoadCatalog()
        {
            string status;
            List<CatalogItem> items = SceneCatalogProvider.BuildSceneCatalog(out status);
            _catalog.SetItems(items, status);
        }

        private CatalogItem ItemAt(int slot)
        {
            // The slot maps through the filtered index list to the full item list. With the first
            // page index 16, slot 3 gives index 16 + 3 = 19; if the exclusive end is 18, it gives
            // null.
            int index = _catalog.PageFirstIndex + slot;
            return index < _catalog.PageLastIndexExclusive ? _catalog.Items[_catalog.Filtered[index]] : null;
        }

        // Like VaM's own scene browser: the browser closes and the scene loads.
        private void LoadScene(int slot)
        {
            CatalogItem item = ItemAt(slot);
            if (item == null || SuperController.singleton == null) return;
            // The manual panel is closed before the load starts.
            if (Plugin.Instance != null) Plugin.Instance.CloseManualPanel();
            SuperController.singleton.Load(item.LoadPath);
        }

        private void PickBackground()
        {
            // The previous texture is freed before each pick; if anything below fails, no
            // background is shown for this scene.
            if (_backgroundTexture != null) UnityEngine.Object.Destroy(_backgroundTexture);
            _backgroundTexture = null;
            _background.texture = null;
            try
            {
                if (string.IsNullOrEmpty(_backgroundDirectory) || !Directory.Exists(_backgroundDirectory)) return;
                List<string> files = new List<string>();
                foreach (string file in Directory.GetFiles(_backgroundDirectory))
                {
                    string extension = Path.GetExtension(file).ToLowerInvariant();
                    // The extension is lowercased, so ".PNG" and ".Jpg" also count.
                    if (extension == ".png" || extension == ".jpg" || extension == ".jpeg") files.Add(file);
                }
                if (files.Count == 0) return;
                string chosen = files[Pick.Next(files.Count)];
                byte[] bytes = File.ReadAllBytes(chosen);
                // The 2×2 size is only a placeholder; LoadImage resizes the texture to the decoded
                // image.
                Texture2D texture = new Texture2D(2, 2);
                if (!texture.LoadImage(bytes))
                {
                    UnityEngine.Object.Destroy(texture);
                    Plugin.Log.LogWarning("Background not readable: " + chosen);
                    return;
                }
                _backgroundTexture = texture;
                _background.texture = texture;
                Plugin.Log.LogInfo("Background: " + Path.GetFileName(chosen));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Background failed: " + e.Message);
            }
        }

        /// <summary>
        /// The RectTransform is added before parenting; SetParent with false keeps the local layout
        /// values instead of world position.
        /// </summary>
        private static GameObject Node(Transform parent, string name)
        {
            GameObject go = new GameObject(name);
            go.AddComponent<RectTransform>();
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>
        /// Stretches the rect over the given fractions of its parent with zero offsets, e.g.
        /// 0,0,1,1 fills the parent.
        /// </summary>
        private static void Place(RectTransform rt, float xMin, float yMin, float xMax, float yMax)
        {
            rt.anchorMin = new Vector2(xMin, yMin);
            rt.anchorMax = new Vector2(xMax, yMax);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        private static void Column(GameObject go)
        {
            VerticalLayoutGroup layout = go.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 4f;
            // Children keep their preferred heights instead of being stretched to fill the column.
            layout.childForceExpandHeight = false;
        }

        private static GameObject Row(Transform parent, string name)
        {
            GameObject go = Node(parent, name);
            HorizontalLayoutGroup layout = go.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 12f;
            layout.childForceExpandWidth = false;
            return go;
        }

        private Text AddText(Transform parent, string name, int size)
        {
            Text text = Node(parent, name).AddComponent<Text>();
            text.font = _font;
            text.fontSize = size;
            text.color = new Color(0.88f, 0.93f, 0.96f, 1f);
            // Text wraps at the rect's width and may run past its bottom.
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            return text;
        }

        private Button AddButton(Transform parent, string label, UnityEngine.Events.UnityAction onClick)
        {
            GameObject go = Node(parent, "button");
            Image back = go.AddComponent<Image>();
            back.color = new Color(0.16f, 0.3f, 0.42f, 1f);
            LayoutElement element = go.AddComponent<LayoutElement>();
            // Every button defaults to 120×30; the scene rows widen theirs to 420 afterwards.
            element.preferredWidth = 120f;
            element.preferredHeight = 30f;
            Button button = go.AddComponent<Button>();
            button.targetGraphic = back;
            button.onClick.AddListener(onClick);
            Text text = AddText(go.transform, "label", 18);
            text.text = label;
            text.alignment = TextAnchor.MiddleCenter;
            Place(text.rectTransform, 0f, 0f, 1f, 1f);
            return button;
        }
    }
}
