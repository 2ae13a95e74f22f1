/*
 * Skips GameNetworkManager.JoinLobby whenever InterceptSteamLobbyJoin returns true. Priority.Last
 * places this prefix after higher-priority prefixes on the same method.
 */
using CancelJoiningLobby.Controllers;
using HarmonyLib;
using Steamworks.Data;

namespace CancelJoiningLobby.Patches;

[HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.JoinLobby))]
internal static class JoinLobbyPatch
{
    [HarmonyPriority(Priority.Last)]
    private static bool Prefix(GameNetworkManager __instance, Lobby lobby) =>
        !ConnectionCancellationController.InterceptSteamLobbyJoin(__instance, lobby);
}
