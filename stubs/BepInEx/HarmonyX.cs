// Stand-in for the one member that BepInEx's Harmony (HarmonyX) adds to the Harmony package that
// NuGet serves: UnpatchSelf, which removes only the patches made under this instance's id.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
