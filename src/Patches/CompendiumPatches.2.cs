/*
 * Adds a protected-spawner page to the game's texts dialog and keeps that page's buttons updated
 * after each dialog update. Both postfixes share one feature name, so PatchGuard switches them on
 * or off together. Each catches its own exceptions and passes them to PatchGuard.Fail, so the
 * game's method is never interrupted.
 */
using System;
using HarmonyLib;
using LanleRel.ProtectSpawnerFarms.Common;
using LanleRel.ProtectSpawnerFarms.Domain;

namespace LanleRel.ProtectSpawnerFarms.Patches
{
    internal static class CompendiumPatches
    {
        private const string Feature = "Compendium page";

        [HarmonyPatch(typeof(TextsDialog), nameof(TextsDialog.UpdateTextsList))]
        private static class AddPage
        {
            private static void Postfix(TextsDialog __instance)
            {
                if (PatchGuard.IsDisabled(Feature)) return;
                try
                {
                    // Inserts at position 1, right after the first existing entry, or at 0 when
                    // the list is empty: a count of 5 gives index 1, and a count of 0 gives 0.
                    int index = Math.Min(1, __instance.m_texts.Count);
                    __instance.m_texts.Insert(index, new TextsDialog.TextInfo(Compendium.Topic, Compendium.BuildText()));
                }
                catch (Exception exception)
                {
                    PatchGuard.Fail(Feature, exception);
                }
            }
        }

        [HarmonyPatch(typeof(TextsDialog), nameof(TextsDialog.Update))]
        private static class MapButtons
        {
            private static void Postfix(TextsDialog __instance)
            {
                if (PatchGuard.IsDisabled(Feature)) return;
                try
                {
                    Compendium.UpdateButtons(__instance);
                }
                catch (Exception exception)
                {
                    PatchGuard.Fail(Feature, exception);
                }
            }
        }
    }
}
