/*
 * Keeps protected spawners from taking damage. RegisterSpawner adds every Destructible that wakes
 * up to SpawnerRegistry. The two damage prefixes ask Blocks, which defers to
 * SpawnerProtection.TryBlockDamage, and they skip the game's method when it blocks.
 */
using System;
using HarmonyLib;
using LanleRel.ProtectSpawnerFarms.Common;
using LanleRel.ProtectSpawnerFarms.Domain;

namespace LanleRel.ProtectSpawnerFarms.Patches;

internal static class SpawnerPatches
{
    private const string Feature = "Spawner damage protection";

    /// <summary>
    /// Returns true only when the feature is on and SpawnerProtection.TryBlockDamage blocks the
    /// hit. A blocked hit shows the Immune damage text at the hit point if the damage text system
    /// exists and a hit was given.
    /// </summary>
    private static bool Blocks(Destructible destructible, HitData? hit)
    {
        if (PatchGuard.IsDisabled(Feature))
        {
            return false;
        }

        try
        {
            if (!SpawnerProtection.TryBlockDamage(destructible))
            {
                return false;
            }

            if (DamageText.instance && hit != null)
            {
                DamageText.instance.ShowText(DamageText.TextType.Immune, hit.m_point, 0F);
            }

            return true;
        }
        catch (Exception error)
        {
            // On an exception the hit goes through, because false lets the game's damage code run.
            PatchGuard.Fail(Feature, error);
            return false;
        }
    }

    // Every spawner registers itself when its Destructible wakes up.
    [HarmonyPatch(typeof(Destructible), nameof(Destructible.Awake))]
    private static class RegisterSpawner
    {
        private static void Postfix(Destructible __instance)
        {
            if (PatchGuard.IsDisabled(Feature))
            {
                return;
            }

            try
            {
                SpawnerRegistry.TryAdd(__instance);
            }
            catch (Exception error)
            {
                PatchGuard.Fail(Feature, error);
            }
        }
    }

    // A hit is blocked both where it is dealt (Destructible.Damage) and where
    // the spawner's owner applies it (RPC_Damage).
    [HarmonyPatch(typeof(Destructible), nameof(Destructible.Damage))]
    private static class BlockOutgoingHit
    {
        /// <summary>
        /// A Harmony prefix that returns false skips the original, so a blocked hit never reaches
        /// the body of Destructible.Damage.
        /// </summary>
        private static bool Prefix(Destructible __instance, HitData hit) =>
            !Blocks(__instance, hit);
    }

    [HarmonyPatch(typeof(Destructible), nameof(Destructible.RPC_Damage))]
    private static class BlockIncomingHit
    {
        private static bool Prefix(Destructible __instance, HitData hit)
        {
            // Everyone receives RPC_Damage, but only the owner applies it.
            if (!__instance.m_nview || !__instance.m_nview.IsOwner())
            {
                // Non-owners pass the call on untouched, so the check and the Immune text happen
                // only on the owner.
                return true;
            }

            return !Blocks(__instance, hit);
        }
    }
}
