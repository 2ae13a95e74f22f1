/*
 * Skips MenuManager.DisplayMenuNotification while the controller asks for suppression, because a
 * false return from a Harmony prefix skips the original.
 */
using CancelJoiningLobby.Controllers;
using HarmonyLib;

namespace CancelJoiningLobby.Patches;

[HarmonyPatch(typeof(MenuManager), nameof(MenuManager.DisplayMenuNotification))]
internal static class DisplayMenuNotificationPatch
{
    private static bool Prefix() =>
        !ConnectionCancellationController.ShouldSuppressMenuNotification;
}
