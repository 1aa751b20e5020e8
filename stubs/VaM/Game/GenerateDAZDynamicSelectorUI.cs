// Stand-in for VaM's GenerateDAZDynamicSelectorUI (a person's clothing or hair panel): the selector's
// items of the character's gender, one toggle tile each (name, creator) that wears the item, the
// ShowType filter (All / Active = worn only) and one toggle per tag, laid out by GenerateTabbedUI.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class GenerateDAZDynamicSelectorUI : GenerateTabbedUI
{
    public enum ShowType { All, Active }

    public DAZCharacterSelector characterSelector;
    public bool isHair;
    public Button showTypeButton;
    public Transform tagsParent;

    protected ShowType _showType;
    protected List<DAZDynamicItem> items = new List<DAZDynamicItem>();
    protected List<DAZDynamicItem> filteredItems = new List<DAZDynamicItem>();
    protected List<string> tags = new List<string>();
    protected HashSet<string> activeTags = new HashSet<string>();

    public ShowType showType
    {
        get { return _showType; }
        set
        {
            _showType = value;
            if (showTypeButton != null) showTypeButton.GetComponentInChildren<Text>(true).text = "Show: " + value;
            ResyncUIInternal();
        }
    }

    protected void Awake()
    {
        if (showTypeButton != null)
            showTypeButton.onClick.AddListener(() => showType = showType == ShowType.All ? ShowType.Active : ShowType.All);
    }

    protected void OnEnable()
    {
        ResyncItems();
        ResyncTags();
        showType = _showType;
    }

    protected void ResyncItems()
    {
        items.Clear();
        DAZDynamicItem[] all = isHair ? (DAZDynamicItem[])characterSelector.hairItems : characterSelector.clothingItems;
        bool male = characterSelector.selectedCharacter != null && characterSelector.selectedCharacter.isMale;
        foreach (DAZDynamicItem item in all)
            if (item.gender == (male ? DAZDynamicItem.Gender.MALE : DAZDynamicItem.Gender.FEMALE)) items.Add(item);
    }

    protected void ResyncTags()
    {
        var set = new SortedSet<string>(System.StringComparer.Ordinal);
        foreach (DAZDynamicItem item in items)
            if (item.tags != null) set.UnionWith(item.tags);
        tags = new List<string>(set);
        SyncTagsUI();
    }

    // One toggle per tag: the items shown carry every tag toggled on.
    protected void SyncTagsUI()
    {
        if (tagsParent == null || tabButtonUIPrefab == null) return;
        for (int i = tagsParent.childCount - 1; i >= 0; i--) Destroy(tagsParent.GetChild(i).gameObject);
        activeTags.IntersectWith(tags);
        foreach (string tag in tags)
        {
            Transform t = Instantiate(tabButtonUIPrefab);
            t.SetParent(tagsParent, false);
            t.GetComponentInChildren<Text>(true).text = tag;
            Toggle toggle = t.GetComponentInChildren<Toggle>(true);
            toggle.isOn = activeTags.Contains(tag);
            string captured = tag;
            toggle.onValueChanged.AddListener(on =>
            {
                if (on) activeTags.Add(captured); else activeTags.Remove(captured);
                ResyncUIInternal();
            });
        }
    }

    protected void ResyncUIInternal()
    {
        filteredItems.Clear();
        foreach (DAZDynamicItem item in items)
        {
            if (_showType == ShowType.Active && !item.active) continue;
            if (activeTags.Count > 0 && (item.tags == null || !activeTags.IsSubsetOf(item.tags))) continue;
            filteredItems.Add(item);
        }
        GenerateStart();
        for (int i = 0; i < filteredItems.Count; i++) AllocateControl();
        GenerateFinish();
    }

    protected override void InstantiateControl(Transform t, int index)
    {
        DAZDynamicItem item = filteredItems[index];
        Text[] texts = t.GetComponentsInChildren<Text>(true);
        if (texts.Length > 0) texts[0].text = item.displayName;
        if (texts.Length > 1) texts[1].text = item.creatorName;
        Toggle toggle = t.GetComponentInChildren<Toggle>(true);
        if (toggle == null) return;
        toggle.isOn = item.active;
        toggle.onValueChanged.AddListener(on => SetDynamicItemToggle(item, on));
    }

    // A tile toggled: the item is worn or taken off, then the panel shows the new state.
    public void SetDynamicItemToggle(DAZDynamicItem item, bool on)
    {
        if (isHair) characterSelector.SetActiveHairItem(item.uid, on);
        else characterSelector.SetActiveClothingItem(item.uid, on);
        ResyncItems();
        ResyncUIInternal();
    }
}
