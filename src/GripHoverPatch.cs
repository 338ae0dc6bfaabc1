/*
 * Forwards each hover-begin on a grip to Main.OnGripHover before the game's own handler runs.
 */
using System;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using MelonLoader;

namespace MortierManif
{
    // Patches Grip.OnHandHoverBegin.
    [HarmonyPatch(typeof(Grip), "OnHandHoverBegin", new Type[] { typeof(Hand), typeof(bool) })]
    internal static class GripHoverPatch
    {
        // Returning void means the original method always runs after this prefix.
        private static void Prefix(Grip __instance, Hand hand)
        {
            // Errors are logged, not rethrown, so hover handling continues.
            try
            {
                Main.OnGripHover(__instance, hand);
            }
            catch (Exception ex)
            {
                MelonLogger.Error("[Grip] " + ex);
            }
        }
    }
}
