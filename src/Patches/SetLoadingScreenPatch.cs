/*
 * Wraps MenuManager.SetLoadingScreen. The prefix makes sure the Cancel button exists and records
 * whether the loading screen was active before the call. The postfix reports a close only when the
 * call hides a screen that was already inactive, because in that case the lifecycle component's
 * OnDisable would not fire.
 */
using CancelJoiningLobby.Controllers;
using HarmonyLib;
using UnityEngine;

namespace CancelJoiningLobby.Patches;

[HarmonyPatch(typeof(MenuManager), nameof(MenuManager.SetLoadingScreen))]
internal static class SetLoadingScreenPatch
{
    private static void Prefix(MenuManager __instance, out bool __state)
    {
        CancelButtonController.EnsureInitialized(__instance);
        // Harmony passes this __state value from the prefix to the postfix of the same call.
        __state = __instance != null &&
                  __instance.loadingScreen != null &&
                  __instance.loadingScreen.activeInHierarchy;
    }

    private static void Postfix(MenuManager __instance, bool isLoading, bool __state)
    {
        if (isLoading || __state)
        {
            return;
        }

        ConnectionCancellationController.OnLoadingScreenClosed(__instance);
    }
}
