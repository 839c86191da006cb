// Stand-in for the HarmonyX additions that BepInEx ships over Harmony: the two members src/ calls,
// handed on to the real Lib.Harmony package.
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyX
    {
        /// <summary>Removes every patch made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
        /// <summary>HarmonyX's form with an IL manipulator, which src/ always passes as null.</summary>
        public static MethodInfo Patch(this Harmony harmony, MethodBase original, HarmonyMethod prefix, HarmonyMethod postfix,
            HarmonyMethod transpiler, HarmonyMethod finalizer, HarmonyMethod ilmanipulator) => harmony.Patch(original, prefix, postfix, transpiler, finalizer);
    }
}
