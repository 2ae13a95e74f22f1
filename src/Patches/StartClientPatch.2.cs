/*
 * Brackets GameNetworkManager.StartClient with two ConnectionCancellationController calls, one
 * before the method runs and one after it returns.
 */
using System.Reflection.Emit;
using CancelJoiningLobby.Controllers;
using HarmonyLib;
using UnityEngine;

namespace CancelJoiningLobby.Patches
{
    [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.StartClient))]
    internal static class StartClientPatch
    {
        private static void Prefix()
        {
            ConnectionCancellationController.BeginContactingServer();
        }

        private static void Postfix()
        {
            // Harmony runs this postfix after StartClient returns, closing the window opened by
            // the prefix.
            ConnectionCancellationController.OnStartClientCompleted();
        }
    }
}
