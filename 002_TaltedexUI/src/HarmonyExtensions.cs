using HarmonyLib;

namespace Taltedex.UI
{
    // UnpatchSelf as BepInEx's HarmonyX names it; Lib.Harmony calls it UnpatchAll(id).
    internal static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
