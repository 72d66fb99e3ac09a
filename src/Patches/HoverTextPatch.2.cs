/*
 * Appends a coloured status line to the hover text of a registered spawner whose stored record is
 * marked protected. Each lookup that fails returns early and leaves the game's text unchanged, and
 * exceptions go to PatchGuard.Fail.
 */
using System;
using HarmonyLib;
using LanleRel.ProtectSpawnerFarms.Common;
using LanleRel.ProtectSpawnerFarms.Domain;
using LanleRel.ProtectSpawnerFarms.Settings;
using UnityEngine;

namespace LanleRel.ProtectSpawnerFarms.Patches
{
    [HarmonyPatch(typeof(HoverText), nameof(HoverText.GetHoverText))]
    internal static class HoverTextPatch
    {
        private const string Feature = "Spawner hover text";
        private const string Color = "#8fd3ff";

        private static void Postfix(HoverText __instance, ref string __result)
        {
            if (PatchGuard.IsDisabled(Feature)) return;
            try
            {
                if (!__instance.TryGetComponent(out Destructible destructible)) return;
                if (!SpawnerRegistry.TryGet(destructible, out SpawnerRegistry.Spawner spawner)) return;
                if (!ProtectionStore.Current.TryGet(spawner.Key, out SpawnerRecord record) || !record.IsProtected) return;

                // A null or empty ProtectedBy falls back to the plain HoverProtected message
                // instead of naming a player.
                string line = string.IsNullOrEmpty(record.ProtectedBy)
                    ? Constants.Messages.HoverProtected
                    : $"Protected by {record.ProtectedBy}";
                // The line goes on a new line, wrapped in a rich-text colour tag that uses the
                // Color constant.
                __result += "\n<color=" + Color + ">" + line + "</color>";
            }
            catch (Exception exception)
            {
                PatchGuard.Fail(Feature, exception);
            }
        }
    }
}
