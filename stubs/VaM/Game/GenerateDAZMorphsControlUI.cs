// Stand-in for VaM's GenerateDAZMorphsControlUI (a person's morphs panel): its banks, filters and
// category (refreshed in the next frame when a filter changes), the filtered morphs laid out one control
// each, and zero/default of the shown morphs.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class GenerateDAZMorphsControlUI : GenerateTabbedUI
{
    public enum ShowType { All, MorphOnly, PoseOnly }
    public enum SecondaryShowType { All, BuiltIn, Runtime, RuntimePackage, RuntimeLocal, Transient, Formula }

    public DAZMorphBank morphBank1;
    public DAZMorphBank morphBank2;
    public DAZMorphBank morphBank3;
    public Toggle onlyShowActiveToggle;
    public UIPopup categoryPopup;

    protected List<DAZMorph> filteredMorphs = new List<DAZMorph>();
    protected string[] morphCategories;
    protected string currentCategory;
    protected string _lowerCaseFilter;
    protected bool _onlyShowFavorites;
    protected bool _onlyShowActive;
    protected bool _onlyShowLatest;
    protected bool _forceCategoryRefresh;
    protected ShowType _showType;
    protected SecondaryShowType _secondaryShowType;

    // The search field.
    public string filter
    {
        get { return _lowerCaseFilter; }
        set { _lowerCaseFilter = value == null ? null : value.ToLower(); _forceCategoryRefresh = true; }
    }

    protected void Awake()
    {
        if (onlyShowActiveToggle != null) onlyShowActiveToggle.onValueChanged.AddListener(on => { _onlyShowActive = on; _forceCategoryRefresh = true; });
    }

    protected void OnEnable()
    {
        ResyncMorphs();
    }

    protected void Update()
    {
        if (!_forceCategoryRefresh) return;
        _forceCategoryRefresh = false;
        SetCategoryFromString(currentCategory ?? "All");
    }

    public DAZMorph GetMorphByDisplayName(string morphDisplayName)
    {
        foreach (DAZMorphBank bank in new[] { morphBank1, morphBank2, morphBank3 })
        {
            DAZMorph m = bank != null ? bank.GetMorphByDisplayName(morphDisplayName) : null;
            if (m != null) return m;
        }
        return null;
    }

    public void ResyncMorphs()
    {
        var set = new SortedSet<string>();
        foreach (DAZMorphBank bank in new[] { morphBank1, morphBank2, morphBank3 })
            if (bank != null)
                foreach (DAZMorph m in bank.morphs)
                    if (m.visible && !string.IsNullOrEmpty(m.resolvedRegionName)) set.Add(m.resolvedRegionName);
        var cats = new List<string> { "All" };
        cats.AddRange(set);
        morphCategories = cats.ToArray();
        if (categoryPopup != null)
        {
            categoryPopup.numPopupValues = morphCategories.Length;
            for (int i = 0; i < morphCategories.Length; i++) categoryPopup.setPopupValue(i, morphCategories[i]);
        }
        _forceCategoryRefresh = true;
    }

    public void SetCategoryFromString(string val)
    {
        currentCategory = val;
        GenerateStart();
        filteredMorphs.Clear();
        foreach (DAZMorphBank bank in new[] { morphBank1, morphBank2, morphBank3 })
        {
            if (bank == null) continue;
            foreach (DAZMorph m in bank.morphs)
            {
                // This stub never applies _showType or _secondaryShowType when filtering; VaM's
                // panel also filters the morphs by them.
                if (!m.visible || val != "All" && m.resolvedRegionName != val) continue;
                if (_onlyShowActive && !m.active || _onlyShowFavorites && !m.favorite || _onlyShowLatest && !m.isLatestVersion) continue;
                if (!string.IsNullOrEmpty(_lowerCaseFilter) && !m.lowerCaseResolvedDisplayName.Contains(_lowerCaseFilter)) continue;
                filteredMorphs.Add(m);
            }
        }
        for (int i = 0; i < filteredMorphs.Count; i++) AllocateControl();
        GenerateFinish();
    }

    protected override void InstantiateControl(Transform t, int index)
    {
        DAZMorph m = filteredMorphs[index];
        Text label = t.GetComponentInChildren<Text>(true);
        if (label != null && m != null) label.text = m.resolvedDisplayName;
    }

    public void ZeroShown()
    {
        foreach (DAZMorph m in filteredMorphs) if (m != null) m.morphValue = 0f;
        StartCoroutine(DelayedCategoryRefresh());
    }

    public void DefaultShown()
    {
        foreach (DAZMorph m in filteredMorphs) if (m != null) m.morphValue = m.startValue;
        StartCoroutine(DelayedCategoryRefresh());
    }

    protected IEnumerator DelayedCategoryRefresh()
    {
        yield return null;
        SetCategoryFromString(currentCategory);
    }
}
