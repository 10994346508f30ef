// Stand-in for HarmonyX's Harmony.PatchAll(Type), BepInEx's fork of Harmony, which isn't served;
// Lib.Harmony does the patching.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
