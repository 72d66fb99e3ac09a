/*
 * Adds a Compendium page to the text dialog and keeps its map buttons working. AddPage runs after
 * TextsDialog.UpdateTextsList fills m_texts and inserts one entry built from Compendium.
 * MapButtons passes the dialog to Compendium.UpdateButtons after every TextsDialog.Update. Both
 * patches share one Feature name, so one PatchGuard switch turns off the page and its buttons
 * together.
 */
using System;
using HarmonyLib;
using LanleRel.ProtectSpawnerFarms.Common;
using LanleRel.ProtectSpawnerFarms.Domain;

namespace LanleRel.ProtectSpawnerFarms.Patches;

internal static class CompendiumPatches
{
    private const string Feature = "Compendium page";

    [HarmonyPatch(typeof(TextsDialog), nameof(TextsDialog.UpdateTextsList))]
    private static class AddPage
    {
        private static void Postfix(TextsDialog __instance)
        {
            if (PatchGuard.IsDisabled(Feature))
            {
                return;
            }

            try
            {
                // Second slot, close to the top of the list.
                int index = Math.Min(1, __instance.m_texts.Count);
                // Math.Min keeps the Insert index in range, so an empty list gets the page at
                // index 0.
                __instance.m_texts.Insert(index,
                    new TextsDialog.TextInfo(Compendium.Topic, Compendium.BuildText()));
            }
            catch (Exception error)
            {
                PatchGuard.Fail(Feature, error);
            }
        }
    }

    [HarmonyPatch(typeof(TextsDialog), nameof(TextsDialog.Update))]
    private static class MapButtons
    {
        private static void Postfix(TextsDialog __instance)
        {
            if (PatchGuard.IsDisabled(Feature))
            {
                return;
            }

            try
            {
                Compendium.UpdateButtons(__instance);
            }
            catch (Exception error)
            {
                PatchGuard.Fail(Feature, error);
            }
        }
    }
}
