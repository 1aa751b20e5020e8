// Stand-in for VaM's DAZCharacterSelector, clothing and hair side: the person's character and the
// placeholder characters, the item prefabs and containers, the catalog scan that makes one item per
// .vam file at load (SyncCustomItems), and the clothing and hair panels.
using System;
using System.Collections.Generic;
using System.Linq;
using MVR.FileManagement;
using SimpleJSON;
using UnityEngine;
using UnityEngine.UI;

public partial class DAZCharacterSelector
{
    public GenerateDAZDynamicSelectorUI clothingSelectorUI;
    public GenerateDAZDynamicSelectorUI hairSelectorUI;

    public DAZClothingItem[] clothingItems { get { return _clothingItemById.Values.Distinct().ToArray(); } }
    public DAZHairGroup[] hairItems { get { return _hairItemById.Values.Distinct().ToArray(); } }

    // At start (the morph side has Awake): the bodies, containers, prefabs, panels, then the catalog scan.
    protected void Start()
    {
        _selectedCharacter = Character("Female", false);
        femalePlaceholderCharacter = Character("FemalePlaceholder", false);
        malePlaceholderCharacter = Character("MalePlaceholder", true);
        customUIBucket = Child(transform, "CustomUIBucket").transform;
        femaleClothingContainer = Child(transform, "FemaleClothing").transform;
        maleClothingContainer = Child(transform, "MaleClothing").transform;
        femaleHairContainer = Child(transform, "FemaleHair").transform;
        maleHairContainer = Child(transform, "MaleHair").transform;
        GameObject prefabs = Child(transform, "Prefabs");
        prefabs.SetActive(false);
        dynamicClothingItemPrefab = Child(prefabs.transform, "DynamicClothingItem", typeof(DAZClothingItem)).transform;
        dynamicHairItemPrefab = Child(prefabs.transform, "DynamicHairItem", typeof(DAZHairGroup)).transform;
        clothingSelectorUI = Panel("ClothingUI", false);
        hairSelectorUI = Panel("HairUI", true);

        SyncCustomItems(DAZDynamicItem.Gender.FEMALE, clothingItems, "Custom/Clothing/Female/", dynamicClothingItemPrefab, femaleClothingContainer);
        SyncCustomItems(DAZDynamicItem.Gender.MALE, clothingItems, "Custom/Clothing/Male/", dynamicClothingItemPrefab, maleClothingContainer);
        InitClothingItems();
        SyncCustomItems(DAZDynamicItem.Gender.FEMALE, hairItems, "Custom/Hair/Female/", dynamicHairItemPrefab, femaleHairContainer);
        SyncCustomItems(DAZDynamicItem.Gender.MALE, hairItems, "Custom/Hair/Male/", dynamicHairItemPrefab, maleHairContainer);
        InitHairItems();
        InitMorphs();
    }

    // One item per .vam file under searchPath (loose and in packages) that no existing item holds.
    protected void SyncCustomItems(DAZDynamicItem.Gender gender, DAZDynamicItem[] existingItems, string searchPath, Transform prefab, Transform container)
    {
        var existing = new HashSet<string>();
        foreach (DAZDynamicItem i in existingItems) existing.Add(i.uid);
        var files = new List<FileEntry>();
        FileManager.FindAllFilesRegex(searchPath.TrimEnd('/'), @"\.vam$", files);
        foreach (FileEntry fe in files)
        {
            JSONNode json = existing.Contains(fe.Uid) ? null : JSON.Parse(FileManager.ReadAllText(fe));
            if (json == null) continue;
            Func<string, string> val = k => json[k] != null && json[k].Value.Length > 0 ? json[k].Value : null;
            Transform t = Instantiate(prefab);
            t.gameObject.SetActive(false);
            t.SetParent(container, false);
            DAZDynamicItem item = t.GetComponent<DAZDynamicItem>();
            item.containingAtom = containingAtom;
            item.UIbucket = customUIBucket;
            item.skin = _selectedCharacter.skin;
            item.gender = gender;
            item.uid = item.dynamicRuntimeLoadPath = fe.Uid;
            item.isDynamicRuntimeLoaded = true;
            item.internalUid = val("uid");
            item.displayName = val("displayName") ?? System.IO.Path.GetFileNameWithoutExtension(fe.Name);
            item.creatorName = val("creatorName");
            if (val("tags") != null) item.tags = Array.ConvertAll(val("tags").Split(','), s => s.Trim());
            if (val("isRealItem") != null) item.isRealItem = json["isRealItem"].AsBool;
            VarFileEntry ve = fe as VarFileEntry;
            if (ve == null) continue;
            item.backupId = ve.InternalSlashPath;
            item.packageUid = ve.Package.Uid;
            item.packageLicense = ve.Package.LicenseType;
            item.isLatestVersion = ve.Package.isNewestEnabledVersion;
            item.version = "v" + ve.Package.Version;
        }
    }

    private DAZCharacter Character(string name, bool male)
    {
        DAZCharacter c = (DAZCharacter)Child(transform, name, typeof(DAZCharacter)).GetComponent(typeof(DAZCharacter));
        c.isMale = male;
        c.skin = c.gameObject.AddComponent<DAZSkinV2>();
        return c;
    }

    private static GameObject Child(Transform parent, string name, params Type[] components)
    {
        var go = new GameObject(name, components);
        go.transform.SetParent(parent, false);
        return go;
    }

    // The panel as VaM lays it out: the ShowType button, the tag toggles, the tab buttons and the tabs.
    private GenerateDAZDynamicSelectorUI Panel(string name, bool hair)
    {
        Transform prefabs;
        GameObject root = PanelRoot(name, out prefabs);
        var ui = root.AddComponent<GenerateDAZDynamicSelectorUI>();
        ui.characterSelector = this;
        ui.isHair = hair;
        ui.showTypeButton = (Button)Labeled(root.transform, "ShowType", typeof(Button), 1).GetComponent(typeof(Button));
        ui.tagsParent = Child(root.transform, "Tags").transform;
        Tabs(ui, prefabs, "ItemToggle", typeof(Toggle), 2);
        return ui;
    }

    // A panel's root (inactive, on its own canvas) and its inactive Prefabs child.
    private GameObject PanelRoot(string name, out Transform prefabs)
    {
        GameObject root = Child(transform, name);
        root.SetActive(false);
        root.AddComponent<Canvas>();
        prefabs = Child(root.transform, "Prefabs").transform;
        prefabs.gameObject.SetActive(false);
        return root;
    }

    // The panel's tab buttons and tabs, then its tab button, tab and control prefabs.
    private static void Tabs(GenerateTabbedUI ui, Transform prefabs, string control, Type selectable, int texts)
    {
        ui.tabButtonParent = Child(ui.transform, "TabButtons").transform;
        ui.tabParent = Child(ui.transform, "Tabs").transform;
        ui.tabButtonUIPrefab = Labeled(prefabs, "TabButton", typeof(Toggle), 1);
        ui.tabUIPrefab = Child(prefabs, "Tab").transform;
        ui.controlUIPrefab = Labeled(prefabs, control, selectable, texts);
    }

    private static Transform Labeled(Transform parent, string name, Type selectable, int texts)
    {
        GameObject go = Child(parent, name, selectable);
        for (int i = 0; i < texts; i++) Child(go.transform, "Text", typeof(Text));
        return go.transform;
    }
}
