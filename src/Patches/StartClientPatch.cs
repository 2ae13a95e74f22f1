/*
 * Tells the cancellation controller that a network connection is beginning, just before
 * GameNetworkManager.StartClient runs.
 */
using CancelJoiningLobby.Controllers;
using HarmonyLib;
using UnityEngine;

namespace CancelJoiningLobby.Patches;

[HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.StartClient))]
internal static class StartClientPatch
{
    private static void Prefix()
    {
        ConnectionCancellationController.BeginNetworkConnection();
    }
}
