// Stand-in for VaM's DAZCharacterSelector (a person's "geometry" storable): the selected character,
// the clothing and hair items by uid, the morph panels and the registered morph params. Catalog
// scanning (SyncCustomItems, DAZCharacterSelector.Clothing.cs) and the morph side (DAZCharacterSelector.Morphs.cs) are in their own files.
using System.Collections.Generic;
using SimpleJSON;
using UnityEngine;

public partial class DAZCharacterSelector : JSONStorable
{
    public Transform dynamicClothingItemPrefab;
    public Transform dynamicHairItemPrefab;
    public Transform femaleClothingContainer;
    public Transform maleClothingContainer;
    public Transform femaleHairContainer;
    public Transform maleHairContainer;
    public Transform customUIBucket;
    public DAZCharacter malePlaceholderCharacter;
    public DAZCharacter femalePlaceholderCharacter;
    public GenerateDAZMorphsControlUI morphsControlUI;
    public GenerateDAZMorphsControlUI morphsControlUIOtherGender;

    protected DAZCharacter _selectedCharacter;
    protected Dictionary<string, DAZClothingItem> _clothingItemById = new Dictionary<string, DAZClothingItem>();
    protected Dictionary<string, DAZHairGroup> _hairItemById = new Dictionary<string, DAZHairGroup>();
    protected HashSet<string> registeredMorphNames = new HashSet<string>();

    public DAZCharacter selectedCharacter { get { return _selectedCharacter; } }

    public DAZClothingItem GetClothingItem(string itemId)
    {
        DAZClothingItem item;
        return itemId != null && _clothingItemById.TryGetValue(itemId, out item) ? item : null;
    }

    public DAZHairGroup GetHairItem(string itemId)
    {
        DAZHairGroup item;
        return itemId != null && _hairItemById.TryGetValue(itemId, out item) ? item : null;
    }

    public bool SetActiveClothingItem(string itemId, bool active, bool fromRestore = false)
    {
        return SetActive(GetClothingItem(itemId), active);
    }

    public bool SetActiveHairItem(string itemId, bool active, bool fromRestore = false)
    {
        return SetActive(GetHairItem(itemId), active);
    }

    private static bool SetActive(DAZDynamicItem item, bool active)
    {
        if (item == null) return false;
        item.active = active;
        item.gameObject.SetActive(active);
        return true;
    }

    // Registers the items found under the containers by their uid, then internal and backup ids.
    public void InitClothingItems()
    {
        foreach (Transform c in new[] { femaleClothingContainer, maleClothingContainer })
            if (c != null)
                foreach (DAZClothingItem item in c.GetComponentsInChildren<DAZClothingItem>(true))
                    Register(_clothingItemById, item);
    }

    public void InitHairItems()
    {
        foreach (Transform c in new[] { femaleHairContainer, maleHairContainer })
            if (c != null)
                foreach (DAZHairGroup item in c.GetComponentsInChildren<DAZHairGroup>(true))
                    Register(_hairItemById, item);
    }

    private static void Register<T>(Dictionary<string, T> byId, T item) where T : DAZDynamicItem
    {
        if (!string.IsNullOrEmpty(item.uid)) byId[item.uid] = item;
        if (!string.IsNullOrEmpty(item.internalUid) && !byId.ContainsKey(item.internalUid)) byId[item.internalUid] = item;
        if (!string.IsNullOrEmpty(item.backupId) && !byId.ContainsKey(item.backupId)) byId[item.backupId] = item;
    }

    public override void RestoreFromJSON(JSONClass jc, bool restorePhysical = true, bool restoreAppearance = true, JSONArray presetAtoms = null, bool setMissingToDefault = true)
    {
        base.RestoreFromJSON(jc, restorePhysical, restoreAppearance, presetAtoms, setMissingToDefault);
        if (!restoreAppearance) return;
        RestoreMorphs(jc);
        RestoreItems(jc["clothing"] as JSONArray, false);
        RestoreItems(jc["hair"] as JSONArray, true);
    }

    // Each saved item is activated by its id, or by its internal id when no item has that id.
    protected void RestoreItems(JSONArray items, bool hair)
    {
        for (int i = 0; items != null && i < items.Count; i++)
        {
            JSONNode idNode = items[i]["id"], internalNode = items[i]["internalId"];
            string id = idNode != null ? idNode.Value : null;
            string internalId = internalNode != null ? internalNode.Value : null;
            JSONNode enabled = items[i]["enabled"];
            bool on = enabled == null || string.IsNullOrEmpty(enabled.Value) || enabled.AsBool;
            bool found = hair ? SetActiveHairItem(id, on, true) : SetActiveClothingItem(id, on, true);
            if (!found && !string.IsNullOrEmpty(internalId))
            {
                if (hair) SetActiveHairItem(internalId, on, true);
                else SetActiveClothingItem(internalId, on, true);
            }
        }
    }
}
