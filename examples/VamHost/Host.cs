using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using MVR.FileManagement;
using UnityEngine;

namespace VamHost
{
    /// <summary>BepInEx's chainloader and VaM's boot on a VaM folder, then the commands.</summary>
    public static class Host
    {
        /// <summary>
        /// This source exists before Boot adds any listener, and Dispatch goes through
        /// Logger.Listeners at log time, so its lines appear only after the listeners are added.
        /// </summary>
        private static readonly ManualLogSource BepLog = BepInEx.Logging.Logger.CreateLogSource("BepInEx");
        /// <summary>
        /// Time.realtimeSinceStartup when the last frame started. Frames waits until 1/60 s after
        /// it.
        /// </summary>
        private static float _lastFrame;
        /// <summary>
        /// Made on the first Browser() call and kept across commands.
        /// </summary>
        private static uFileBrowser.FileBrowser _browser;

        public static void Boot(string vamFolder)
        {
            Engine.Init(vamFolder);
            BepInEx.Logging.Logger.Listeners.Add(new ConsoleLogListener());
            BepInEx.Logging.Logger.Listeners.Add(new DiskLogListener(Path.Combine(Paths.BepInExRootPath, "LogOutput.log")));
            var unityLog = BepInEx.Logging.Logger.CreateLogSource("Unity Log");
            // Log maps to Info and Warning maps to Warning. Every other Unity type, such as Error,
            // Assert or Exception, maps to Error. The stack trace is dropped.
            Application.logMessageReceived += (condition, stack, type) =>
                unityLog.Log(type == LogType.Log ? LogLevel.Info : type == LogType.Warning ? LogLevel.Warning : LogLevel.Error, condition);

            // BepInEx: one manager object; each [BepInPlugin] class of the DLLs beside the host, by GUID.
            BepLog.LogMessage("Chainloader started");
            var manager = new GameObject("BepInEx_Manager");
            var plugins = new List<KeyValuePair<BepInPlugin, Type>>();
            // The host's own directory, so helper DLLs are scanned too. A DLL with no plugin types
            // adds nothing.
            string dir = AppContext.BaseDirectory;
            foreach (var dll in Directory.GetFiles(dir, "*.dll"))
            {
                Type[] types;
                // A partly loadable assembly keeps its loadable types, and only the first loader
                // message is logged. Any other failure, such as a file that is not a managed
                // assembly, skips the DLL without a message.
                try { types = Assembly.LoadFrom(dll).GetTypes(); }
                catch (ReflectionTypeLoadException e)
                {
                    BepLog.LogWarning(Path.GetFileName(dll) + ": some types not loaded: " + e.LoaderExceptions[0].Message.Trim());
                    types = e.Types.Where(t => t != null).ToArray();
                }
                catch (Exception) { continue; }
                foreach (var t in types)
                {
                    var meta = (BepInPlugin)Attribute.GetCustomAttribute(t, typeof(BepInPlugin));
                    if (meta != null && typeof(BaseUnityPlugin).IsAssignableFrom(t)) plugins.Add(new KeyValuePair<BepInPlugin, Type>(meta, t));
                }
            }
            BepLog.LogInfo(plugins.Count + " plugins to load");
            // Ordinal GUID order makes the load order independent of file enumeration order;
            // "Zed.x" comes before "abc.y" because uppercase sorts first. With a duplicate GUID,
            // both components are added and the later one replaces the PluginInfos entry.
            foreach (var p in plugins.OrderBy(p => p.Key.GUID, StringComparer.Ordinal))
            {
                var info = new PluginInfo { Metadata = p.Key, Location = p.Value.Assembly.Location };
                // The entry is registered before AddComponent, so code run while the component is
                // added already finds its PluginInfos entry. If AddComponent throws, the entry
                // stays with a null Instance.
                Chainloader.PluginInfos[p.Key.GUID] = info;
                BepLog.LogInfo("Loading [" + p.Key.Name + " " + p.Key.Version + "]");
                try { info.Instance = (BaseUnityPlugin)manager.AddComponent(p.Value); }
                catch (Exception e) { BepLog.LogError("Error loading [" + p.Key.Name + "]: " + e); }
            }
            BepLog.LogMessage("Chainloader startup complete");

            // VaM: the file manager's first scan, then the scene's managers start.
            FileManager.Refresh();
            var vam = new GameObject("SceneManager");
            vam.AddComponent<ImageLoaderThreaded>();
            vam.AddComponent<URLAudioClipManager>();
            vam.AddComponent<SuperController>();
            Frames(2);
        }

        /// <summary>Runs one command; false once the host quits. A command naming no atom of the scene (or no person) says so.</summary>
        public static bool Run(string line)
        {
            // Only NoAtomException is reported and the host goes on. Any other exception, such as
            // a bad number given to int.Parse, goes on to the caller.
            try { return Command(line); }
            catch (NoAtomException e) { Say(e.Message); return true; }
        }

        private static bool Command(string line)
        {
            // Empty lines and "#" lines are skipped without being echoed.
            if (line.Length == 0 || line.StartsWith("#")) return true;
            int sp = line.IndexOf(' ');
            // For "morph Person Brow Height", cmd is "morph" and arg is "Person Brow Height".
            string cmd = sp < 0 ? line : line.Substring(0, sp);
            string arg = sp < 0 ? string.Empty : line.Substring(sp + 1).Trim();
            Say(line);
            switch (cmd)
            {
                case "frames": Frames(int.Parse(arg)); break;
                case "load": SuperController.singleton.Load(arg); Frames(1); break;
                case "atoms": foreach (var a in SuperController.singleton.GetAtoms()) Say("atom " + a.uid + " (" + a.type + ")"); break;
                // "key LeftControl+S" splits on '+' and parses each part as a KeyCode name
                // (Enum.Parse is case-sensitive). The keys are pressed together.
                case "key": Engine.PressKeys(arg.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim())).ToArray()); Frames(1); break;
                case "click": if (!Engine.Click(arg)) Say("nothing to click: " + arg); Frames(1); break;
                // Sets the same text in every InputField in the scene.
                case "type": foreach (var f in UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.InputField>()) f.text = arg; Frames(1); break;
                case "screen": Say("--- screen ---"); foreach (var t in Engine.ScreenText()) Console.Out.WriteLine(t); Say("--- end ---"); break;
                case "plugins": MVRPluginManagerUI.Open(arg); Frames(1); break;
                case "select": if (arg.Length == 0) SuperController.singleton.ClearSelection(); else SuperController.singleton.SelectController(AtomOf(arg).mainController); Frames(1); break;
                // The argument is split on single spaces, so neither the directory nor the regex
                // can contain a space. Package folders are counted only where their internal path
                // equals the directory exactly.
                case "find": { var a = arg.Split(' '); var found = new List<FileEntry>(); FileManager.FindAllFilesRegex(a[0], a[1], found);
                    Say(found.Count + " file(s): " + string.Join(", ", found.Select(f => f.Uid)) + "; " + FileManager.FindVarDirectories(a[0], true).Count + " package folder(s)"); break; }
                case "refresh": FileManager.Refresh(); break;
                // The limit of 2 keeps spaces inside the morph's display name, so "Person Brow
                // Height" looks up "Brow Height".
                case "morph": { var a = arg.Split(new[] { ' ' }, 2); var m = Person(a[0]).morphsControlUI.GetMorphByDisplayName(a[1]);
                    Say(m == null ? "no morph " + a[1] : a[1] + " = " + m.uid + " (value " + m.morphValue + ", bank holds " + m.morphBank.morphs.Count + " morphs)"); break; }
                case "param": { var a = arg.Split(new[] { ' ' }, 2); var p = Person(a[0]).GetFloatJSONParam(a[1]); Say(p == null ? "Atom does not have a param 'geometry/" + a[1] + "'" : a[1] + " = " + p.val); break; }
                case "morphs": { var a = arg.Split(new[] { ' ' }, 3); var ui = Person(a[0]).morphsControlUI; ui.gameObject.SetActive(false); ui.gameObject.SetActive(true);
                    // "morphs Person Head brow" sets category "Head" with filter "brow". Without a
                    // third word the filter is null.
                    ui.filter = a.Length > 2 ? a[2] : null; ui.SetCategoryFromString(a[1]); Frames(1); break; }
                // "browse Saves/scene 20" sets the page limit before GotoDirectory runs.
                case "browse": { var a = arg.Split(' '); if (a.Length > 1) Browser().limit = int.Parse(a[1]); Browser().GotoDirectory(a[0], null, true); Frames(1); break; }
                case "search": Browser().searchField.text = arg; Frames(1); break;
                case "page": Browser().page = int.Parse(arg); Frames(1); break;
                // Shared by both commands: the selector named by cmd is activated and the other
                // one is deactivated.
                case "clothing": case "hair": { var s = Person(arg); s.clothingSelectorUI.gameObject.SetActive(cmd == "clothing"); s.hairSelectorUI.gameObject.SetActive(cmd == "hair");
                    Say(s.clothingItems.Length + " clothing item(s), " + s.hairItems.Length + " hair item(s) made"); Frames(1); break; }
                // Clothing is tried first. Hair is tried only when no clothing item took the name,
                // because || stops at the first true result.
                case "wear": { var a = arg.Split(' '); var s = Person(a[0]); Say((s.SetActiveClothingItem(a[1], true) || s.SetActiveHairItem(a[1], true) ? "worn: " : "no item: ") + a[1]); Frames(1); break; }
                // Returning false makes the caller stop reading commands.
                case "quit": Engine.Quit(); Say("bye"); return false;
                default: Say("unknown command: " + cmd); break;
            }
            return true;
        }

        /// <summary>VaM's scene browser (a file browser of scene .json files on its own canvas).</summary>
        private static uFileBrowser.FileBrowser Browser()
        {
            // The Canvas is created together with the GameObject so the browser has its own
            // canvas. The "json" file format limits it to scene files.
            if (_browser == null) { _browser = new GameObject("FileBrowser", typeof(Canvas)).AddComponent<uFileBrowser.FileBrowser>(); _browser.fileFormat = "json"; }
            return _browser;
        }
        /// <summary>
        /// Throws NoAtomException when the atom has no "geometry" storable or that storable is not
        /// a DAZCharacterSelector. AtomOf may throw first.
        /// </summary>
        private static DAZCharacterSelector Person(string atom) { return AtomOf(atom).GetStorableByID("geometry") as DAZCharacterSelector ?? throw new NoAtomException(atom + " is not a person"); }

        /// <summary>The scene's atom of that uid, once the scene has loaded (a loading scene's atoms are not made yet).</summary>
        private static Atom AtomOf(string uid)
        {
            bool loading = SuperController.singleton.isLoading;
            Atom atom = loading ? null : SuperController.singleton.GetAtomByUid(uid);
            // During a load the message is "No atom Person yet: the scene is loading". Otherwise
            // it is "No atom Person".
            if (atom == null) throw new NoAtomException("No atom " + uid + (loading ? " yet: the scene is loading" : string.Empty));
            return atom;
        }

        /// <summary>
        /// Private and nested, so only Run catches it, and its message is printed as it stands.
        /// </summary>
        private sealed class NoAtomException : Exception { public NoAtomException(string message) : base(message) { } }

        /// <summary>N frames at VaM's pace (60 per second).</summary>
        private static void Frames(int n)
        {
            for (int i = 0; i < n; i++)
            {
                // Example: with the last frame at 10.000 s and now at 10.005 s, the wait is
                // (10.000 + 0.01667 − 10.005) × 1000 = 11.67, which truncates to 11 ms. A late
                // frame gives a negative wait and no sleep.
                int wait = (int)((_lastFrame + 1f / 60f - Time.realtimeSinceStartup) * 1000f);
                if (wait > 0) Thread.Sleep(wait);
                // Set after the sleep and before Engine.Frame, so the frame's own work counts
                // toward the next interval.
                _lastFrame = Time.realtimeSinceStartup;
                Engine.Frame();
            }
        }

        /// <summary>
        /// The "&gt; " prefix sets echoes and replies apart from log lines, which start with "[".
        /// </summary>
        private static void Say(string text) { Console.Out.WriteLine("> " + text); }
    }
}
