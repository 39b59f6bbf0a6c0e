// Stand-in for HarmonyX's Harmony.UnpatchSelf, which the served Lib.Harmony package lacks; the rest
// of Harmony is the real Lib.Harmony package.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>Removes the patches that this Harmony instance applied, and no others.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
