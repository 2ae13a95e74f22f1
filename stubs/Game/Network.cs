// Stand-in for the game's network side: GameNetworkManager, StartOfRound and the local player (PlayerControllerB).
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Steamworks;
using Steamworks.Data;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Kept across scene loads. Joins Steam lobbies and starts the Netcode client.
/// </summary>
public sealed class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager? Instance { get; private set; }

    public Lobby? currentLobby { get; private set; }

    public string steamLobbyName = "";
    public List<SteamId> steamIdsInLobby = new();
    public bool waitingForLobbyDataRefresh;
    public bool localClientWaitingForApproval;
    public bool isDisconnecting;
    public int disconnectReason;
    public string disconnectionReasonMessage = "";

    /// <summary>
    /// The game's own lobby join: joins the Steam lobby, then starts the client to its owner.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public async void JoinLobby(Lobby lobby, SteamId id)
    {
        currentLobby = lobby;
        steamLobbyName = lobby.GetData("name");
        RoomEnter entered = await lobby.Join();
        if (entered == RoomEnter.Success)
        {
            StartClient(lobby.Owner.Id);
            return;
        }

        LeaveCurrentSteamLobby();
        UnityEngine.Object.FindObjectOfType<MenuManager>()?.SetLoadingScreen(false, entered, "The host has not loaded or has already landed their ship.");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartClient(SteamId id)
    {
        Debug.Log($"[Game] Connecting to host {id}.");
        localClientWaitingForApproval = true;
        NetworkManager.Singleton!.StartClient();
        UnityEngine.Object.FindObjectOfType<MenuManager>()?.SetLoadingScreen(true);
    }

    public void LeaveCurrentSteamLobby()
    {
        currentLobby?.Leave();
        SetCurrentLobbyNull();
        steamIdsInLobby.Clear();
    }

    public void SetCurrentLobbyNull() => currentLobby = null;

    private void Awake() => Instance = this;

    private void SetInstanceValuesBackToDefault()
    {
        isDisconnecting = false;
        localClientWaitingForApproval = false;
        waitingForLobbyDataRefresh = false;
        Debug.Log("[Game] Instance values set back to default.");
    }

    private void StartDisconnect()
    {
        isDisconnecting = true;
        LeaveCurrentSteamLobby();
        Debug.Log("[Game] Disconnect cleanup started.");
    }

    private void ResetGameValuesToDefault()
    {
        SetInstanceValuesBackToDefault();
        SetCurrentLobbyNull();
        steamIdsInLobby.Clear();
        Debug.Log("[Game] Game values reset to default.");
    }
}

/// <summary>
/// The round's controller, enabled when the server spawns it on the client.
/// </summary>
public sealed class StartOfRound : NetworkBehaviour
{
    /// <summary>
    /// For the local client: sets up its player and closes the loading screen.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerConnectedClientRpc(ulong clientId)
    {
        Debug.Log($"[Game] Player connected: client {clientId}.");
        if (clientId != NetworkManager.Singleton!.LocalClientId)
        {
            return;
        }

        UnityEngine.Object.FindObjectOfType<PlayerControllerB>()?.ConnectClientToPlayerObject();
        UnityEngine.Object.FindObjectOfType<MenuManager>()?.SetLoadingScreen(false, RoomEnter.Success);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable() => Debug.Log("[Game] StartOfRound enabled.");
}

namespace GameNetcodeStuff
{
    public sealed class PlayerControllerB : NetworkBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConnectClientToPlayerObject() => Debug.Log("[Game] Local player set up.");
    }
}
