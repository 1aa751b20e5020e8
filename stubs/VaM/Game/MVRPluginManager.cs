// Stand-in for VaM's plugin system: MVRPluginManager (the Plugins of an atom, of the scene or of the
// session), MVRPlugin (one plugin slot and its file url), MVRScriptController / MVRScript (the scripts a
// plugin file declares) and MVRPluginManagerUI (the Plugins panel). VaM compiles the plugin's .cs file and
// runs each MVRScript's Init; the stand-in reads the file's MVRScript classes and the float params they
// declare, so each script shows the params it would register.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using MVR.FileManagement;
using SimpleJSON;
using UnityEngine;
using UnityEngine.UI;

public class MVRPluginManager : JSONStorable
{
    /// <summary>
    /// Finds script classes by text rather than by compiling. Only a class that names MVRScript
    /// directly after its colon counts, so a script deriving from MVRScript through another class
    /// is missed. A matching line inside a comment or a string literal is taken as a script.
    /// </summary>
    private static readonly Regex ScriptClass = new Regex(@"class\s+(\w+)\s*:\s*MVRScript\b");
    /// <summary>
    /// Only a JSONStorableFloat created with new and a string literal as its first argument is
    /// found, so one named through a variable is missed. One in code that Init would never reach is
    /// still registered.
    /// </summary>
    private static readonly Regex FloatParam = new Regex(@"new\s+JSONStorableFloat\s*\(\s*""([^""]+)""");

    protected Dictionary<string, MVRPlugin> pluginUIDToPlugin = new Dictionary<string, MVRPlugin>();
    protected MVRPluginManagerUI ui;

    // Scene JSON: {"id": "PluginManager", "plugins": {"plugin#0": "Custom/Scripts/Foo.cs"}}
    public override void RestoreFromJSON(JSONClass jc, bool restorePhysical = true, bool restoreAppearance = true, JSONArray presetAtoms = null, bool setMissingToDefault = true)
    {
        foreach (MVRPlugin p in new List<MVRPlugin>(pluginUIDToPlugin.Values)) RemovePlugin(p);
        JSONClass plugins = jc["plugins"] as JSONClass;
        if (plugins == null) return;
        foreach (string id in plugins.Keys) CreatePluginWithId(id).pluginURLJSON.val = plugins[id].Value;
    }

    public void SetUI(Transform t)
    {
        UITransform = t;
        InitUI();
    }

    public void InitUI()
    {
        if (UITransform == null) return;
        ui = UITransform.GetComponentInChildren<MVRPluginManagerUI>(true);
        if (ui == null) return;
        ui.addPluginButton.onClick.AddListener(() => CreatePlugin());
        foreach (MVRPlugin p in pluginUIDToPlugin.Values)
        {
            CreatePluginUI(p);
            foreach (MVRScriptController sc in p.scriptControllers) CreateScriptUI(sc);
        }
    }

    public MVRPlugin CreatePlugin()
    {
        int n = 0;
        while (pluginUIDToPlugin.ContainsKey("plugin#" + n)) n++;
        return CreatePluginWithId("plugin#" + n);
    }

    protected MVRPlugin CreatePluginWithId(string pluginId)
    {
        var p = new MVRPlugin { uid = pluginId, manager = this };
        p.pluginURLJSON = new JSONStorableUrl("plugin", string.Empty, url => SyncPluginUrl(p));
        pluginUIDToPlugin[pluginId] = p;
        CreatePluginUI(p);
        return p;
    }

    public void RemovePlugin(MVRPlugin mvrp)
    {
        foreach (MVRScriptController sc in mvrp.scriptControllers.ToArray()) DestroyScriptController(sc);
        pluginUIDToPlugin.Remove(mvrp.uid);
        if (mvrp.pluginUI != null) Destroy(mvrp.pluginUI.gameObject);
    }

    // Loads the plugin's file: one script per MVRScript class it declares.
    internal void SyncPluginUrl(MVRPlugin mvrp)
    {
        foreach (MVRScriptController sc in mvrp.scriptControllers.ToArray()) DestroyScriptController(sc);
        if (mvrp.pluginUI != null) mvrp.pluginUI.GetComponent<Text>().text = mvrp.uid + "  " + mvrp.pluginURLJSON.val;
        string url = mvrp.pluginURLJSON.val;
        if (string.IsNullOrEmpty(url)) return;
        FileEntry fe = FileManager.GetFileEntry(url);
        string source = fe != null ? FileManager.ReadAllText(fe) : null;
        if (source == null)
        {
            Debug.LogError("Plugin file " + url + " not found");
            return;
        }
        MatchCollection classes = ScriptClass.Matches(source);
        for (int i = 0; i < classes.Count; i++)
        {
            int end = i + 1 < classes.Count ? classes[i + 1].Index : source.Length;
            // A class's text runs from its declaration to the next script class's declaration, or
            // to the end of the file. Float params written after a class closes, for example in a
            // following non-script helper class, are therefore credited to the script before them.
            CreateScriptController(mvrp, classes[i].Groups[1].Value, source.Substring(classes[i].Index, end - classes[i].Index));
        }
    }

    protected void CreateScriptController(MVRPlugin mvrp, string className, string classSource)
    {
        var go = new GameObject(mvrp.uid + "_" + className);
        go.transform.SetParent(transform, false);
        MVRScript script = go.AddComponent<MVRScript>();
        script.storeId = go.name;
        script.containingAtom = containingAtom;
        foreach (Match m in FloatParam.Matches(classSource))
            script.RegisterFloat(new JSONStorableFloat(m.Groups[1].Value, 0f, null, 0f, 1f));
        var sc = new MVRScriptController { name = className, gameObject = go, script = script };
        mvrp.scriptControllers.Add(sc);
        CreateScriptUI(sc);
    }

    protected void DestroyScriptController(MVRScriptController mvrsc)
    {
        foreach (MVRPlugin p in pluginUIDToPlugin.Values) p.scriptControllers.Remove(mvrsc);
        if (mvrsc.script != null && mvrsc.script.UITransform != null) Destroy(mvrsc.script.UITransform.gameObject);
        Destroy(mvrsc.gameObject);
    }

    // The native row of a plugin in the panel's list.
    private void CreatePluginUI(MVRPlugin p)
    {
        if (ui == null || ui.pluginListPanel == null || p.pluginUI != null) return;
        var row = new GameObject(p.uid);
        row.transform.SetParent(ui.pluginListPanel, false);
        row.AddComponent<Text>().text = p.uid + "  " + p.pluginURLJSON.val;
        p.pluginUI = row.transform;
    }

    // The script's custom UI, hidden under scriptUIParent until opened.
    private void CreateScriptUI(MVRScriptController sc)
    {
        if (ui == null || ui.scriptUIParent == null || sc.script.UITransform != null) return;
        var go = new GameObject(sc.name + " UI");
        go.transform.SetParent(ui.scriptUIParent, false);
        go.AddComponent<Text>().text = sc.name + ": " + string.Join(", ", sc.script.GetAllParamAndActionNames());
        go.SetActive(false);
        sc.script.UITransform = go.transform;
    }
}

public class MVRPlugin
{
    public string uid;
    public MVRPluginManager manager;
    public JSONStorableUrl pluginURLJSON;
    public List<MVRScriptController> scriptControllers = new List<MVRScriptController>();
    public Transform pluginUI;

    public void Reload() { manager.SyncPluginUrl(this); }
}

public class MVRScriptController
{
    public string name;
    public GameObject gameObject;
    public MVRScript script;
}

public class MVRScript : JSONStorable
{
}

public class JSONStorableUrl : JSONStorableParam
{
    public delegate void SetStringCallback(string val);

    public SetStringCallback setCallbackFunction;
    private string _val;

    public JSONStorableUrl(string paramName, string startingValue, SetStringCallback callback)
    {
        name = paramName;
        _val = startingValue;
        setCallbackFunction = callback;
    }

    public string val
    {
        get { return _val; }
        set
        {
            if (_val == value) return;
            _val = value;
            if (setCallbackFunction != null) setCallbackFunction(value);
        }
    }

    // VaM's file choice (stand-in: the loose plugin files under Custom/Scripts, a click picks one).
    public void FileBrowse()
    {
        string dir = FileManager.FullPath("Custom/Scripts");
        if (!Directory.Exists(dir)) return;
        var canvas = new GameObject("File Browser");
        canvas.AddComponent<Canvas>();
        foreach (string file in Directory.GetFiles(dir, "*.cs", SearchOption.AllDirectories))
        {
            string path = Path.Combine("Custom/Scripts", Path.GetRelativePath(dir, file)).Replace('\\', '/');
            var b = new GameObject(path);
            b.transform.SetParent(canvas.transform, false);
            b.AddComponent<Button>().onClick.AddListener(() => { Object.Destroy(canvas); val = path; });
            b.AddComponent<Text>().text = path;
        }
    }
}

public class MVRPluginManagerUI : MonoBehaviour
{
    public Transform pluginListPanel;
    public Button addPluginButton;
    public Transform scriptUIParent;

    // What VaM does when a Plugins tab is shown (stand-in: the panel on its own canvas, one shown at a
    // time): "session" and "scene" are the managers outside any atom, anything else an atom's uid.
    public static void Open(string owner)
    {
        foreach (MVRPluginManagerUI open in FindObjectsOfType<MVRPluginManagerUI>()) open.transform.root.gameObject.SetActive(false);
        MVRPluginManager manager;
        if (owner == "session" || owner == "scene")
        {
            string name = owner == "session" ? "SessionPluginManager" : "ScenePluginManager";
            GameObject go = GameObject.Find(name) ?? new GameObject(name);
            manager = go.GetComponent<MVRPluginManager>() ?? go.AddComponent<MVRPluginManager>();
        }
        else
        {
            Atom atom = SuperController.singleton.GetAtomByUid(owner);
            if (atom == null) { Debug.LogError("No atom " + owner); return; }
            manager = (MVRPluginManager)atom.AddStorable("PluginManager");
        }
        if (manager.UITransform != null) { manager.UITransform.root.gameObject.SetActive(true); return; }

        var canvas = new GameObject("Plugins " + owner);
        canvas.AddComponent<Canvas>();
        var panel = Child(canvas.transform, "PluginManagerUI", Vector2.zero, Vector2.one);
        MVRPluginManagerUI ui = panel.AddComponent<MVRPluginManagerUI>();
        GameObject add = Child(panel.transform, "AddPluginButton", new Vector2(0f, 0.92f), Vector2.one);
        ui.addPluginButton = add.AddComponent<Button>();
        Child(add.transform, "Text", Vector2.zero, Vector2.one).AddComponent<Text>().text = "Add Plugin";
        GameObject scroll = Child(panel.transform, "Scroll View", Vector2.zero, new Vector2(1f, 0.9f));
        scroll.AddComponent<ScrollRect>();
        ui.pluginListPanel = Child(Child(scroll.transform, "Viewport", Vector2.zero, Vector2.one).transform, "Content", Vector2.zero, Vector2.one).transform;
        ui.scriptUIParent = Child(panel.transform, "ScriptUIParent", Vector2.zero, Vector2.one).transform;
        manager.SetUI(panel.transform);
    }

    private static GameObject Child(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        RectTransform rt = go.AddComponent<RectTransform>();
        rt.anchorMin = anchorMin; rt.anchorMax = anchorMax;
        rt.sizeDelta = Vector2.zero;
        return go;
    }
}
