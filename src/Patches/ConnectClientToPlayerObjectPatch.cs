/*
 * Lets ConnectionCancellationController decide, per player, whether
 * PlayerControllerB.ConnectClientToPlayerObject runs at all.
 */
using CancelJoiningLobby.Controllers;
using GameNetcodeStuff;
using HarmonyLib;

namespace CancelJoiningLobby.Patches
{
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.ConnectClientToPlayerObject))]
    internal static class ConnectClientToPlayerObjectPatch
    {
        /// <summary>
        /// First priority puts this prefix ahead of other prefixes; when it returns false, Harmony
        /// skips the original method.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(PlayerControllerB __instance)
        {
            return ConnectionCancellationController.ShouldRunLocalPlayerSetup(__instance);
        }
    }
}
