/*
 * Tells ServerGuard each time the game has finished handling an incoming ZDO data message.
 */
using HarmonyLib;
using LanleRel.ProtectSpawnerFarms.Domain;
using UnityEngine;

namespace LanleRel.ProtectSpawnerFarms.Patches
{
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.RPC_ZDOData))]
    internal static class ServerGuardPatch
    {
        private static void Postfix()
        {
            ServerGuard.OnDataReceived();
        }
    }
}
