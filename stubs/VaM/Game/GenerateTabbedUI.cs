// Stand-in for VaM's GenerateTabbedUI (a panel that lays out its controls in tabs of numElementsPerTab,
// a tab's controls built when it is first shown)
// and UIPopup (a drop-down list of values).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public abstract partial class GenerateTabbedUI : MonoBehaviour
{
    public int numElementsPerTab = 10;
    public Transform tabUIPrefab;
    public Transform tabButtonUIPrefab;
    public Transform controlUIPrefab;
    public Transform tabParent;
    public Transform tabButtonParent;

    protected List<Transform> tabs = new List<Transform>();
    protected int numControls;

    protected void GenerateStart()
    {
        foreach (Transform t in tabs) if (t != null) Destroy(t.gameObject);
        tabs.Clear();
        if (tabButtonParent != null)
            for (int i = tabButtonParent.childCount - 1; i >= 0; i--) Destroy(tabButtonParent.GetChild(i).gameObject);
        numControls = 0;
    }

    // Lays out the next control, opening a new tab (and its button) every numElementsPerTab controls.
    protected void AllocateControl()
    {
        int index = numControls++;
        if (index % numElementsPerTab == 0)
        {
            Transform tab = tabUIPrefab != null ? Instantiate(tabUIPrefab) : new GameObject("tab").transform;
            tab.SetParent(tabParent, false);
            tab.gameObject.SetActive(false);
            tabs.Add(tab);
            if (tabButtonUIPrefab != null && tabButtonParent != null)
            {
                Transform button = Instantiate(tabButtonUIPrefab);
                button.name = tabs.Count.ToString();
                button.SetParent(tabButtonParent, false);
                Text label = button.GetComponentInChildren<Text>(true);
                if (label != null) label.text = button.name;
                int tabNumber = tabs.Count;
                Toggle toggle = button.GetComponentInChildren<Toggle>(true);
                if (toggle != null) toggle.onValueChanged.AddListener(on => { if (on) GotoTab(tabNumber); });
            }
        }
    }

    protected void GenerateFinish()
    {
        GotoTab(1);
    }

    // A tab's controls are built the first time it is shown.
    public void GotoTab(int tabNumber)
    {
        for (int i = 0; i < tabs.Count; i++)
        {
            tabs[i].gameObject.SetActive(i == tabNumber - 1);
            for (int index = i * numElementsPerTab + tabs[i].childCount; i == tabNumber - 1 && index < Mathf.Min(numControls, (i + 1) * numElementsPerTab); index++)
            {
                Transform control = controlUIPrefab != null ? Instantiate(controlUIPrefab) : new GameObject("control").transform;
                control.SetParent(tabs[i], false);
                InstantiateControl(control, index);
            }
        }
    }

    protected abstract void InstantiateControl(Transform t, int index);
}

public partial class UIPopup : MonoBehaviour
{
    private readonly List<string> _values = new List<string>();

    public int numPopupValues
    {
        get { return _values.Count; }
        set { while (_values.Count < value) _values.Add(string.Empty); if (_values.Count > value) _values.RemoveRange(value, _values.Count - value); }
    }

    public void setPopupValue(int index, string text)
    {
        _values[index] = text;
    }
}
