// Stand-in for the loader's Harmony build, which has UnpatchSelf (Lib.Harmony has UnpatchAll(id) instead).
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelfExtension
    {
        /// <summary>Undoes every patch this Harmony instance applied.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
