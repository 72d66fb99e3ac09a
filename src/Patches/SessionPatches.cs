/*
 * Ties protection to the lifetime of the network session. After ZNet.Awake, the protection RPCs
 * are registered on the ZRoutedRpc instance when one exists. After ZNet.OnDestroy, SessionState is
 * cleared so nothing from a left world carries into the next one. Each patch has its own Feature
 * name, so PatchGuard can switch them off separately.
 */
using System;
using HarmonyLib;
using LanleRel.ProtectSpawnerFarms.Common;
using LanleRel.ProtectSpawnerFarms.Domain;
using LanleRel.ProtectSpawnerFarms.Domain.Networking;

namespace LanleRel.ProtectSpawnerFarms.Patches;

internal static class SessionPatches
{
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
    private static class RegisterRpcs
    {
        private const string Feature = "Protection sync";

        private static void Postfix()
        {
            // Without a routed RPC instance there is nothing to register the calls on.
            if (PatchGuard.IsDisabled(Feature) || ZRoutedRpc.instance == null)
            {
                return;
            }

            try
            {
                ProtectionSync.Register(ZRoutedRpc.instance);
            }
            catch (Exception error)
            {
                PatchGuard.Fail(Feature, error);
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnDestroy))]
    private static class ResetSession
    {
        private const string Feature = "Session reset";

        private static void Postfix()
        {
            if (PatchGuard.IsDisabled(Feature))
            {
                return;
            }

            try
            {
                SessionState.Clear();
            }
            catch (Exception error)
            {
                PatchGuard.Fail(Feature, error);
            }
        }
    }
}
