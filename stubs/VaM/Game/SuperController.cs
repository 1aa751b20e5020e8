// Stand-in for VaM's SuperController (the scene controller, one per game): the atoms of the scene and
// Load, which reads a scene's JSON and restores its atoms over several frames, reporting through
// UpdateLoadingStatus / IncrementLoadingSlider and isLoading as VaM does.
using System.Collections;
using System.Collections.Generic;
using MVR.FileManagement;
using SimpleJSON;
using UnityEngine;

public partial class SuperController : MonoBehaviour
{
    public static SuperController singleton;

    public Transform loadingUI;
    public Transform loadingUIAlt;
    public Transform loadingGeometry;
    public Transform waitTransform;

    public bool isLoading;
    public JSONNode loadJson;
    public int loadingProgress;
    public int loadingProgressMax;
    public string loadingStatus;

    protected bool onStartScene;
    protected string loadedName;
    protected readonly List<Atom> atoms = new List<Atom>();
    protected readonly Dictionary<string, Atom> atomsByUid = new Dictionary<string, Atom>();

    public string LoadedSceneName { get { return loadedName; } }

    protected void Awake()
    {
        singleton = this;
    }

    protected void Start()
    {
        // VaM opens its default scene at startup.
        onStartScene = FileManager.FileExists(StartSceneFile);
        if (onStartScene) Load(StartSceneFile);
    }

    protected void Update()
    {
        CheckResumeSimulation();
    }

    public List<Atom> GetAtoms()
    {
        return atoms;
    }

    public Atom GetAtomByUid(string uid)
    {
        Atom a;
        return uid != null && atomsByUid.TryGetValue(uid, out a) ? a : null;
    }

    public void Load(string saveName)
    {
        FileEntry fe = FileManager.GetFileEntry(saveName);
        string text = fe != null ? FileManager.ReadAllText(fe) : null;
        loadJson = string.IsNullOrEmpty(text) ? null : JSON.Parse(text);
        if (loadJson == null)
        {
            Debug.LogError("Could not load scene " + saveName);
            return;
        }
        loadedName = saveName;
        StartCoroutine(LoadCo(false, false));
    }

    public void UpdateLoadingStatus(string txt)
    {
        loadingStatus = txt;
    }

    public void IncrementLoadingSlider()
    {
        loadingProgress++;
    }

    protected void CheckResumeSimulation()
    {
        waitResumeSimulationFlags.RemoveAll(f => f.Raised);
    }

    protected IEnumerator LoadCo(bool clearOnly, bool loadMerge)
    {
        isLoading = true;
        ShowLoadingUI(true);
        if (!loadMerge)
        {
            foreach (Atom a in atoms) if (a != null) Destroy(a.gameObject);
            atoms.Clear();
            atomsByUid.Clear();
        }
        JSONArray atomsJson = clearOnly || loadJson == null ? null : loadJson["atoms"] as JSONArray;
        int count = atomsJson != null ? atomsJson.Count : 0;
        loadingProgress = 0;
        loadingProgressMax = count * 2;
        yield return null;

        var created = new List<KeyValuePair<Atom, JSONClass>>();
        for (int i = 0; i < count; i++)
        {
            JSONClass aj = atomsJson[i] as JSONClass;
            if (aj == null) continue;
            string uid = aj["id"] != null ? aj["id"].Value : null;
            UpdateLoadingStatus("Loading Atom " + uid);
            Atom atom = CreateAtom(aj["type"] != null ? aj["type"].Value : null, uid);
            created.Add(new KeyValuePair<Atom, JSONClass>(atom, aj));
            IncrementLoadingSlider();
            yield return null;
        }

        foreach (KeyValuePair<Atom, JSONClass> pair in created)
        {
            Atom atom = pair.Key;
            UpdateLoadingStatus("Restoring atom " + atom.uid);
            JSONNode on = pair.Value["on"];
            atom.on = on == null || string.IsNullOrEmpty(on.Value) || on.AsBool;
            atom.gameObject.SetActive(atom.on);
            JSONArray storables = pair.Value["storables"] as JSONArray;
            for (int j = 0; storables != null && j < storables.Count; j++)
            {
                JSONClass sj = storables[j] as JSONClass;
                if (sj == null || sj["id"] == null) continue;
                atom.AddStorable(sj["id"].Value).RestoreFromJSON(sj, true, true, null, true);
            }
            IncrementLoadingSlider();
            yield return null;
        }

        UpdateLoadingStatus("Post-Restore");
        yield return null;
        isLoading = false;
        ShowLoadingUI(false);
        onStartScene = false;
        UpdateLoadingStatus("Load complete");
    }

    protected Atom CreateAtom(string type, string uid)
    {
        string unique = uid;
        for (int n = 2; atomsByUid.ContainsKey(unique); n++) unique = uid + "#" + n;
        var go = new GameObject(unique);
        Atom atom = go.AddComponent<Atom>();
        atom.uid = unique;
        atom.type = type;
        if (type == "Person") atom.AddStorable("geometry");
        atoms.Add(atom);
        atomsByUid[unique] = atom;
        return atom;
    }
}
