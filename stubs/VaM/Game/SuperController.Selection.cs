// Stand-in for VaM's selection (SuperController's selected controller, an atom's main controller): the
// "control" storable of an atom is its main controller, placed where the scene JSON puts it.
using SimpleJSON;
using UnityEngine;

public partial class SuperController
{
    protected FreeControllerV3 selectedController;

    public void SelectController(FreeControllerV3 controller) { selectedController = controller; }

    public void ClearSelection() { selectedController = null; }

    public Atom GetSelectedAtom()
    {
        return selectedController != null ? selectedController.containingAtom : null;
    }
}

public partial class Atom
{
    public FreeControllerV3 mainController { get { return AddStorable("control") as FreeControllerV3; } }
}

public class FreeControllerV3 : JSONStorable
{
    // {"id": "control", "position": {"x": "0", "y": "0", "z": "1"}}
    public override void RestoreFromJSON(JSONClass jc, bool restorePhysical = true, bool restoreAppearance = true, JSONArray presetAtoms = null, bool setMissingToDefault = true)
    {
        JSONClass p = jc["position"] as JSONClass;
        if (p != null) transform.position = new Vector3(p["x"].AsFloat, p["y"].AsFloat, p["z"].AsFloat);
    }
}
