// Stand-in for VaM's MVRPluginManager (an atom's or the session's "PluginManager" storable), its panel
// MVRPluginManagerUI, MVRPlugin (one added plugin url) and MVRScript (a plugin's script). Compiling and
// running plugin scripts is another area's file.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class MVRPluginManager : JSONStorable
{
    protected List<MVRPlugin> pluginList = new List<MVRPlugin>();
    protected int pluginCounter;

    public void InitUI()
    {
    }

    public MVRPlugin CreatePluginWithId(string pluginId)
    {
        var plugin = new MVRPlugin { uid = pluginId };
        pluginList.Add(plugin);
        return plugin;
    }

    public void RemovePlugin(MVRPlugin mvrp)
    {
        pluginList.Remove(mvrp);
    }

    protected void CreateScriptController(MVRPlugin mvrp, MVRScript script)
    {
        mvrp.scripts.Add(script);
    }

    protected void DestroyScriptController(MVRPlugin mvrp, MVRScript script)
    {
        mvrp.scripts.Remove(script);
    }
}

public partial class MVRPlugin
{
    public string uid;
    public string url;
    public List<MVRScript> scripts = new List<MVRScript>();
}

public partial class MVRPluginManagerUI : MonoBehaviour
{
    public Transform pluginListPanel;
    public Button addPluginButton;
    public Transform scriptUIParent;
}

public partial class MVRScript : JSONStorable
{
}
