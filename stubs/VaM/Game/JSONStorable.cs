// Stand-in for VaM's JSONStorable, JSONStorableParam and JSONStorableFloat (a named, saved part of an
// atom and its float parameters): registered params restored from the storable's scene JSON.
using System.Collections.Generic;
using SimpleJSON;
using UnityEngine;

public partial class JSONStorable : MonoBehaviour
{
    public string storeId;
    public Atom containingAtom;
    public Transform UITransform;

    protected Dictionary<string, JSONStorableFloat> floatParams = new Dictionary<string, JSONStorableFloat>();

    public virtual void RestoreFromJSON(JSONClass jc, bool restorePhysical = true, bool restoreAppearance = true, JSONArray presetAtoms = null, bool setMissingToDefault = true)
    {
        foreach (JSONStorableFloat f in floatParams.Values)
        {
            JSONNode n = jc[f.name];
            if (n != null && !string.IsNullOrEmpty(n.Value)) f.val = n.AsFloat;
            else if (setMissingToDefault) f.val = f.defaultVal;
        }
    }

    public void RegisterFloat(JSONStorableFloat param)
    {
        param.storable = this;
        floatParams[param.name] = param;
    }

    public bool IsFloatJSONParam(string name)
    {
        return floatParams.ContainsKey(name);
    }

    public JSONStorableFloat GetFloatJSONParam(string name)
    {
        JSONStorableFloat f;
        return floatParams.TryGetValue(name, out f) ? f : null;
    }

    /// <summary>
    /// Lists only the registered float params, whereas the real class also names actions and
    /// parameters of other types.
    /// </summary>
    public List<string> GetAllParamAndActionNames()
    {
        return new List<string>(floatParams.Keys);
    }
}

public class JSONStorableParam
{
    public string name;
    public string altName;
    public JSONStorable storable;
}

public class JSONStorableFloat : JSONStorableParam
{
    public delegate void SetFloatCallback(float val);

    public SetFloatCallback setCallbackFunction;
    public float defaultVal;
    public float min;
    public float max;
    private float _val;

    public JSONStorableFloat(string paramName, float startingValue, SetFloatCallback callback, float minValue, float maxValue)
    {
        name = paramName;
        _val = defaultVal = startingValue;
        setCallbackFunction = callback;
        min = minValue;
        max = maxValue;
    }

    public float val
    {
        get { return _val; }
        set
        {
            if (_val == value) return;
            _val = value;
            if (setCallbackFunction != null) setCallbackFunction(value);
        }
    }
}
