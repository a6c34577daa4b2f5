// Stand-in for the PatchAll(Type) and UnpatchSelf() members that the plug-in's files call and Lib.Harmony 2.4.3 lacks:
// it patches with the one class's Harmony attributes, as Lib.Harmony's own class processor does.
using System;
// The stand-ins' IL is optimised, as the game's is, so that transpilers see its shape; each stand-in
// method that a patch targets is marked NoInlining, so that it is reached through its patch on every path.

namespace HarmonyLib
{
    public static class HarmonyPatchAllExtension
    {
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }

        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}

