// Stand-in for VaM's GenerateDAZDynamicSelectorUI (a person's clothing or hair panel): the items shown
// one toggle each, and their tags. Its listing is another area's file.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class GenerateDAZDynamicSelectorUI : GenerateTabbedUI
{
    public DAZCharacterSelector characterSelector;

    protected List<DAZDynamicItem> filteredItems = new List<DAZDynamicItem>();
    protected Dictionary<DAZDynamicItem, Toggle> itemToToggle = new Dictionary<DAZDynamicItem, Toggle>();

    protected void Awake()
    {
    }

    protected void ResyncTags()
    {
    }

    protected void ResyncItems()
    {
    }

    protected void ResyncUIInternal()
    {
        GenerateStart();
        for (int i = 0; i < filteredItems.Count; i++) AllocateControl();
        GenerateFinish();
    }

    protected override void InstantiateControl(Transform t, int index)
    {
        DAZDynamicItem item = filteredItems[index];
        Text label = t.GetComponentInChildren<Text>(true);
        if (label != null) label.text = item.displayName;
        Toggle toggle = t.GetComponentInChildren<Toggle>(true);
        if (toggle != null) { toggle.isOn = item.active; itemToToggle[item] = toggle; }
    }

    public void SetDynamicItemToggle(DAZDynamicItem item, bool on)
    {
        Toggle toggle;
        if (item != null && itemToToggle.TryGetValue(item, out toggle)) toggle.isOn = on;
    }
}
