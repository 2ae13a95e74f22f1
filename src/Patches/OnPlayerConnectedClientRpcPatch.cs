/*
 * Runs first among prefixes on StartOfRound.OnPlayerConnectedClientRpc and skips the original when
 * ShouldRunLocalPlayerAssignment returns false for the given client id.
 */
using CancelJoiningLobby.Controllers;
using HarmonyLib;

namespace CancelJoiningLobby.Patches;

[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.OnPlayerConnectedClientRpc))]
internal static class OnPlayerConnectedClientRpcPatch
{
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(StartOfRound __instance, ulong clientId) =>
        ConnectionCancellationController.ShouldRunLocalPlayerAssignment(__instance, clientId);
}
