/*
 * Runs the spawner button logic after each InventoryGui.Update call, under its own feature name
 * that PatchGuard can switch off. Any exception is caught and reported through PatchGuard.Fail.
 */
using HarmonyLib;
using LanleRel.ProtectSpawnerFarms.Common;
using LanleRel.ProtectSpawnerFarms.Domain;

namespace LanleRel.ProtectSpawnerFarms.Patches
{
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
    internal static class InventoryButtonsPatch
    {
        private const string Feature = "Inventory buttons";

        private static void Postfix(InventoryGui __instance)
        {
            if (PatchGuard.IsDisabled(Feature)) return;
            try
            {
                SpawnerButtons.Update(__instance);
            }
            catch (System.Exception exception)
            {
                PatchGuard.Fail(Feature, exception);
            }
        }
    }
}
