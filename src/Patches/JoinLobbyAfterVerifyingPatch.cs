/*
 * Before a lobby slot joins a verified lobby, passes that lobby to the cancellation controller,
 * which records the join attempt.
 */
using CancelJoiningLobby.Controllers;
using HarmonyLib;
using Steamworks.Data;

namespace CancelJoiningLobby.Patches;

[HarmonyPatch(typeof(LobbySlot), nameof(LobbySlot.JoinLobbyAfterVerifying))]
internal static class JoinLobbyAfterVerifyingPatch
{
    private static void Prefix(Lobby lobby)
    {
        ConnectionCancellationController.CaptureJoinAttempt(lobby);
    }
}
