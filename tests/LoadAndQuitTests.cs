/*
 * Checks plugin start-up and shutdown. Loading logs the version and leaves a Harmony patch owned
 * by the plugin's GUID on each listed game and netcode method. Quitting after a join destroys the
 * cancel button and the loading screen's lifecycle handler, and removes every patch the plugin
 * owns.
 */
using System.Linq;
using System.Reflection;
using CancelJoiningLobby.Controllers;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace CancelJoiningLobby.Tests;

public sealed class LoadAndQuitTests : HostSession
{
    /// <summary>
    /// Resolved when the class loads. OnEnable, Handle and ShutdownInternal are named by string,
    /// and ConnectionApprovedMessage is fetched from the netcode assembly by its full type name.
    /// </summary>
    private static readonly MethodBase[] PatchedGameMethods =
    {
        AccessTools.Method(typeof(MenuManager), nameof(MenuManager.SetLoadingScreen)),
        AccessTools.Method(typeof(MenuManager), nameof(MenuManager.DisplayMenuNotification)),
        AccessTools.Method(typeof(LobbySlot), nameof(LobbySlot.JoinLobbyAfterVerifying)),
        AccessTools.Method(typeof(GameNetworkManager), nameof(GameNetworkManager.JoinLobby)),
        AccessTools.Method(typeof(GameNetworkManager), nameof(GameNetworkManager.StartClient)),
        AccessTools.Method(typeof(StartOfRound), "OnEnable"),
        AccessTools.Method(typeof(StartOfRound), nameof(StartOfRound.OnPlayerConnectedClientRpc)),
        AccessTools.Method(typeof(PlayerControllerB), nameof(PlayerControllerB.ConnectClientToPlayerObject)),
        AccessTools.Method(typeof(NetworkManager).Assembly.GetType("Unity.Netcode.ConnectionApprovedMessage"), "Handle"),
        AccessTools.Method(typeof(NetworkManager), "ShutdownInternal"),
    };

    [Fact]
    public void J1_AwakeLogsLoadedAndPatchesTheGame()
    {
        Assert.Contains("[Info   :Cancel Joining Lobby] [CancelJoiningLobby] Loaded v1.0.5", Log);
        foreach (MethodBase method in PatchedGameMethods)
        {
            // GetPatchInfo gives null for a method nobody patched; the empty fallback makes that
            // case fail as a missing owner instead of throwing.
            Assert.Contains(Plugin.PluginGuid, Harmony.GetPatchInfo(method)?.Owners ?? Enumerable.Empty<string>());
        }
    }

    [Fact]
    public void J9_QuitDestroysTheButtonAndHandlerAndRemovesEveryPatch()
    {
        Run("join 7");
        GameObject button = Host.CancelButton!;
        GameObject loadingScreen = Host.Menu!.loadingScreen;
        Assert.True(loadingScreen.GetComponent<CancelLoadingScreenLifecycleHandler>() != null);

        string state = Run("quit");

        // Unity's overloaded equality makes a destroyed object equal null, so this checks
        // destruction, not the reference.
        Assert.True(button == null);
        Assert.True(loadingScreen.GetComponent<CancelLoadingScreenLifecycleHandler>() == null);
        Assert.Contains("cancel=none", state);
        // Scans every method Harmony has patched, so a leftover plugin patch outside the listed
        // set also fails the test.
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(),
            method => Harmony.GetPatchInfo(method)!.Owners.Contains(Plugin.PluginGuid));
    }
}
