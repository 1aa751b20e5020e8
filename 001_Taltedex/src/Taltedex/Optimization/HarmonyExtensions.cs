using HarmonyLib;

namespace Taltedex.Optimization
{
    // The modules undo their own patches with UnpatchSelf, as BepInEx's HarmonyX
    // names it; Lib.Harmony names the same call UnpatchAll(id).
    internal static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
