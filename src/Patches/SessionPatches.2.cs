/*
 * Ties the mod's session lifetime to the game's network object. When ZNet wakes, the protection
 * RPCs are registered, and when it is destroyed, session state is cleared. Each patch has its own
 * feature name, so PatchGuard can disable registration and reset separately, and both report
 * exceptions through PatchGuard.Fail.
 */
using System;
using HarmonyLib;
using LanleRel.ProtectSpawnerFarms.Common;
using LanleRel.ProtectSpawnerFarms.Domain;
using LanleRel.ProtectSpawnerFarms.Domain.Networking;
using UnityEngine;

namespace LanleRel.ProtectSpawnerFarms.Patches
{
    internal static class SessionPatches
    {
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
        private static class RegisterRpcs
        {
            private const string Feature = "Protection sync";
            private static void Postfix()
            {
                // Registration is skipped when the routed RPC instance does not exist, since there
                // is nothing to register handlers on.
                if (PatchGuard.IsDisabled(Feature) || ZRoutedRpc.instance == null) return;
                try
                {
                    ProtectionSync.Register(ZRoutedRpc.instance);
                }
                catch (Exception exception)
                {
                    PatchGuard.Fail(Feature, exception);
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnDestroy))]
        private static class ResetSession
        {
            private const string Feature = "Session reset";
            private static void Postfix()
            {
                if (PatchGuard.IsDisabled(Feature)) return;
                try
                {
                    SessionState.Clear();
                }
                catch (Exception exception)
                {
                    PatchGuard.Fail(Feature, exception);
                }
            }
        }
    }
}
