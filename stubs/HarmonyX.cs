// Stand-in for HarmonyX's Harmony.PatchAll(Type), which Lib.Harmony lacks; the patching itself is
// handed on to Lib.Harmony.
using System;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Patches each method of the type that carries [HarmonyPatch] with [HarmonyPrefix] or [HarmonyPostfix].</summary>
        public static void PatchAll(this Harmony harmony, Type type)
        {
            foreach (var method in AccessTools.GetDeclaredMethods(type))
            {
                bool prefix = method.IsDefined(typeof(HarmonyPrefix));
                bool postfix = method.IsDefined(typeof(HarmonyPostfix));
                var info = HarmonyMethod.Merge(HarmonyMethodExtensions.GetFromMethod(method));
                if (info.declaringType == null || !(prefix || postfix)) continue;

                MethodInfo original = AccessTools.Method(info.declaringType, info.methodName, info.argumentTypes);
                var patch = new HarmonyMethod(method);
                harmony.Patch(original, prefix ? patch : null, postfix ? patch : null);
            }
        }
    }
}
