/*
 * Registers destructibles as they wake and blocks damage to those that SpawnerProtection says to
 * protect. Blocks is shared by two prefixes, one on the local Damage call and one on the networked
 * RPC_Damage handler, which is checked only on the peer that owns the object. When protection code
 * throws, the hit goes through rather than being dropped.
 */
using System;
using HarmonyLib;
using LanleRel.ProtectSpawnerFarms.Common;
using LanleRel.ProtectSpawnerFarms.Domain;
using UnityEngine;

namespace LanleRel.ProtectSpawnerFarms.Patches
{
    internal static class SpawnerPatches
    {
        private const string Feature = "Spawner damage protection";

        /// <summary>
        /// Returns true when the hit must be dropped. A null hit is still blocked but shows no
        /// text, and an exception returns false.
        /// </summary>
        private static bool Blocks(Destructible destructible, HitData hit)
        {
            if (PatchGuard.IsDisabled(Feature)) return false;
            try
            {
                if (!SpawnerProtection.TryBlockDamage(destructible)) return false;
                if (DamageText.instance && hit != null)
                {
                    // Shows the game's Immune floating text at the hit point, so the player sees
                    // why no damage landed.
                    DamageText.instance.ShowText(DamageText.TextType.Immune, hit.m_point, 0f, false);
                }
                return true;
            }
            catch (Exception exception)
            {
                PatchGuard.Fail(Feature, exception);
                return false;
            }
        }

        [HarmonyPatch(typeof(Destructible), nameof(Destructible.Awake))]
        private static class RegisterSpawner
        {
            private static void Postfix(Destructible __instance)
            {
                if (PatchGuard.IsDisabled(Feature)) return;
                try
                {
                    SpawnerRegistry.TryAdd(__instance);
                }
                catch (Exception exception)
                {
                    PatchGuard.Fail(Feature, exception);
                }
            }
        }

        [HarmonyPatch(typeof(Destructible), nameof(Destructible.Damage))]
        private static class BlockOutgoingHit
        {
            private static bool Prefix(Destructible __instance, HitData hit)
            {
                return !Blocks(__instance, hit);
            }
        }

        [HarmonyPatch(typeof(Destructible), nameof(Destructible.RPC_Damage))]
        private static class BlockIncomingHit
        {
            private static bool Prefix(Destructible __instance, HitData hit)
            {
                // Non-owners, and objects with no network view, fall through to the original
                // handler untouched.
                if (__instance.m_nview == null || !__instance.m_nview.IsOwner()) return true;
                return !Blocks(__instance, hit);
            }
        }
    }
}
