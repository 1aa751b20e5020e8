// Stand-in for VaM's startup scene, its own loading panel (shown while a scene loads) and simulation
// wait flags (SuperController.ResetSimulation, AsyncFlag): a loader that needs the simulation held
// back adds a flag and raises it when done; CheckResumeSimulation drops the raised ones.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class SuperController
{
    protected const string StartSceneFile = "Saves/scene/MeshedVR/default.json";
    protected readonly List<AsyncFlag> waitResumeSimulationFlags = new List<AsyncFlag>();

    protected void ShowLoadingUI(bool show)
    {
        if (loadingUI == null)
        {
            var panel = new GameObject("LoadingUI");
            panel.AddComponent<Canvas>();
            var text = new GameObject("LoadingText");
            text.AddComponent<RectTransform>();
            text.transform.SetParent(panel.transform, false);
            text.AddComponent<Text>().text = "VaM loading...";
            loadingUI = panel.transform;
        }
        loadingUI.gameObject.SetActive(show);
    }

    public void ResetSimulation(AsyncFlag flag)
    {
        if (!waitResumeSimulationFlags.Contains(flag)) waitResumeSimulationFlags.Add(flag);
    }
}

public class AsyncFlag
{
    public string Name;
    public bool Raised;

    public AsyncFlag(string name)
    {
        Name = name;
    }

    public void Raise()
    {
        Raised = true;
    }
}
