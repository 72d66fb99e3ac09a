/*
 * Drives the spawner buttons on the inventory screen: after every InventoryGui.Update frame it
 * passes the screen to SpawnerButtons.Update, and any exception goes to PatchGuard.Fail.
 */
using System;
using HarmonyLib;
using LanleRel.ProtectSpawnerFarms.Common;
using LanleRel.ProtectSpawnerFarms.Domain;

namespace LanleRel.ProtectSpawnerFarms.Patches;

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
internal static class InventoryButtonsPatch
{
    private const string Feature = "Inventory buttons";

    private static void Postfix(InventoryGui __instance)
    {
        if (PatchGuard.IsDisabled(Feature))
        {
            return;
        }

        try
        {
            SpawnerButtons.Update(__instance);
        }
        catch (Exception error)
        {
            PatchGuard.Fail(Feature, error);
        }
    }
}
