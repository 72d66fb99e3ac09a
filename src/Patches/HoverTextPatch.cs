/*
 * Appends a protection line to the hover text of protected spawners. After HoverText.GetHoverText
 * builds its text, the postfix looks for a Destructible on the same object, finds it in
 * SpawnerRegistry and reads its ZDO through SpawnerData. Anything not registered or not protected
 * keeps the game's text unchanged.
 */
using System;
using HarmonyLib;
using LanleRel.ProtectSpawnerFarms.Common;
using LanleRel.ProtectSpawnerFarms.Domain;
using LanleRel.ProtectSpawnerFarms.Settings;

namespace LanleRel.ProtectSpawnerFarms.Patches;

[HarmonyPatch(typeof(HoverText), nameof(HoverText.GetHoverText))]
internal static class HoverTextPatch
{
    private const string Feature = "Spawner hover text";
    private const string Color = "#8fd3ff";

    private static void Postfix(HoverText __instance, ref string __result)
    {
        if (PatchGuard.IsDisabled(Feature))
        {
            return;
        }

        try
        {
            if (!__instance.TryGetComponent(out Destructible destructible)
                || !SpawnerRegistry.TryGet(destructible, out SpawnerRegistry.Spawner? spawner)
                || !SpawnerData.IsProtected(spawner.View.GetZDO()))
            {
                return;
            }

            string by = SpawnerData.ProtectedBy(spawner.View.GetZDO());
            // An empty protector name gives the plain HoverProtected text; otherwise the name
            // fills the {0} of HoverProtectedBy.
            string suffix = string.IsNullOrEmpty(by) ? Constants.Messages.HoverProtected : string.Format(Constants.Messages.HoverProtectedBy, by);
            __result += $"\n<color={Color}>{suffix}</color>";
        }
        catch (Exception error)
        {
            PatchGuard.Fail(Feature, error);
        }
    }
}
