// Stand-in for VaM's DAZCharacterSelector, morph side: the person's morph banks (female and male, from
// Custom/Atom/Person/Morphs/<gender>) and their morphs panels, each live morph's value registered as the
// float param "morph: <display name>" ("morphOtherGender: " for the other gender), and a scene's morph
// values restored by uid.
using SimpleJSON;
using UnityEngine;
using UnityEngine.UI;

public partial class DAZCharacterSelector
{
    protected void Awake()
    {
        morphsControlUI = MorphsPanel("female");
        morphsControlUIOtherGender = MorphsPanel("male");
        RegisterMorphs(morphsControlUI, "morph: ");
        RegisterMorphs(morphsControlUIOtherGender, "morphOtherGender: ");
    }

    protected void RestoreMorphs(JSONClass jc)
    {
        RestoreMorphs(morphsControlUI, jc["morphs"] as JSONArray);
        RestoreMorphs(morphsControlUIOtherGender, jc["morphsOtherGender"] as JSONArray);
    }

    private static void RestoreMorphs(GenerateDAZMorphsControlUI ui, JSONArray morphs)
    {
        for (int i = 0; morphs != null && i < morphs.Count; i++)
        {
            DAZMorph m = ui.morphBank1.GetMorphByUid(morphs[i]["uid"]?.Value);
            if (m != null && morphs[i]["value"] != null) m.morphValue = morphs[i]["value"].AsFloat;
        }
    }

    private void RegisterMorphs(GenerateDAZMorphsControlUI ui, string prefix)
    {
        foreach (DAZMorph m in ui.morphBank1.morphs)
        {
            m.jsonFloat.name = prefix + m.resolvedDisplayName;
            m.jsonFloat.altName = m.resolvedDisplayName;
            RegisterFloat(m.jsonFloat);
            registeredMorphNames.Add(m.jsonFloat.name);
        }
    }

    // The gender's bank and its panel (a canvas, hidden until opened), the panel's prefabs beside it.
    private GenerateDAZMorphsControlUI MorphsPanel(string gender)
    {
        var bank = Child(transform, gender + " morphs", false).gameObject.AddComponent<DAZMorphBank>();
        bank.autoImportFolder = "Custom/Atom/Person/Morphs/" + gender;
        bank.gameObject.SetActive(true);

        Transform panel = Child(transform, gender + " morphs panel", false);
        panel.gameObject.AddComponent<Canvas>();
        var ui = panel.gameObject.AddComponent<GenerateDAZMorphsControlUI>();
        ui.numElementsPerTab = 4;
        ui.morphBank1 = bank;
        ui.categoryPopup = panel.gameObject.AddComponent<UIPopup>();
        ui.onlyShowActiveToggle = Labelled(Child(panel, "Only Show Active", true)).gameObject.AddComponent<Toggle>();
        ui.tabButtonParent = Child(panel, "tab buttons", true);
        ui.tabParent = Child(panel, "tabs", true);

        Transform prefabs = Child(transform, gender + " morphs prefabs", true);
        ui.tabUIPrefab = Child(prefabs, "tab", true);
        ui.controlUIPrefab = Labelled(Child(prefabs, "control", true));
        ui.tabButtonUIPrefab = Labelled(Child(prefabs, "tab button", true));
        ui.tabButtonUIPrefab.gameObject.AddComponent<Toggle>().group = ui.tabButtonParent.gameObject.AddComponent<ToggleGroup>();
        return ui;
    }

    private static Transform Child(Transform parent, string name, bool active)
    {
        var go = new GameObject(name);
        go.SetActive(active);
        go.transform.SetParent(parent, false);
        return go.transform;
    }

    private static Transform Labelled(Transform t)
    {
        Child(t, "Text", true).gameObject.AddComponent<Text>().text = t.name;
        return t;
    }
}
