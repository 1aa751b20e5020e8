// Stand-in for VaM's startup scene and simulation wait flags (SuperController.ResetSimulation,
// AsyncFlag): a loader that needs the simulation held back adds a flag and raises it when done;
// CheckResumeSimulation drops the raised ones.
using System.Collections.Generic;

public partial class SuperController
{
    protected const string StartSceneFile = "Saves/scene/MeshedVR/default.json";
    protected readonly List<AsyncFlag> waitResumeSimulationFlags = new List<AsyncFlag>();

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
