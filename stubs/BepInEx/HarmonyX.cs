// Stand-in for the one member of HarmonyX (the Harmony that BepInEx ships) that the mod calls and
// Lib.Harmony lacks: UnpatchSelf removes the patches of this instance's id only.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
