// Stand-in for VaM's DAZCharacterSelector, morph side: the person's morph banks (female and male, from
// Custom/Atom/Person/Morphs/<gender>) and their morphs panels, each live morph's value registered as the
// float param "morph: <display name>" ("morphOtherGender: " for the other gender), and a scene's morph
// values restored by uid.
using SimpleJSON;
using UnityEngine;
using UnityEngine.UI;

public partial class DAZCharacterSelector
{
    protected void InitMorphs()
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

    // The gender's bank, and its panel as VaM lays it out: the Only Show Active toggle, the tab buttons and the tabs.
    private GenerateDAZMorphsControlUI MorphsPanel(string gender)
    {
        GameObject bankObject = Child(transform, gender + "MorphBank");
        bankObject.SetActive(false);
        var bank = bankObject.AddComponent<DAZMorphBank>();
        bank.autoImportFolder = "Custom/Atom/Person/Morphs/" + gender;
        bankObject.SetActive(true);

        Transform prefabs;
        GameObject root = PanelRoot(gender + "MorphsUI", out prefabs);
        var ui = root.AddComponent<GenerateDAZMorphsControlUI>();
        ui.numElementsPerTab = 4;
        ui.morphBank1 = bank;
        ui.categoryPopup = root.AddComponent<UIPopup>();
        ui.onlyShowActiveToggle = (Toggle)Labeled(root.transform, "OnlyShowActive", typeof(Toggle), 1).GetComponent(typeof(Toggle));
        ui.onlyShowActiveToggle.GetComponentInChildren<Text>(true).text = "Only Show Active";
        Tabs(ui, prefabs, "MorphSlider", typeof(Slider), 1);
        return ui;
    }
}
