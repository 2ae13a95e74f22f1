/*
 * Patches StartOfRound's OnEnable by name and runs first, skipping the original whenever
 * ShouldRunStartOfRoundOnEnable returns false.
 */
using CancelJoiningLobby.Controllers;
using HarmonyLib;

namespace CancelJoiningLobby.Patches;

[HarmonyPatch(typeof(StartOfRound), "OnEnable")]
internal static class StartOfRoundOnEnablePatch
{
    [HarmonyPriority(Priority.First)]
    private static bool Prefix() =>
        ConnectionCancellationController.ShouldRunStartOfRoundOnEnable();
}
