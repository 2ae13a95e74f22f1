// Stand-in for the game's main menu: MenuManager, the server list (SteamLobbyManager) and a lobby's join (LobbySlot).
using System.Collections;
using System.Runtime.CompilerServices;
using Steamworks;
using Steamworks.Data;
using TMPro;
using UnityEngine;

/// <summary>
/// Points at the MainMenu scene's menu objects and switches between the menu and the loading screen.
/// </summary>
public sealed class MenuManager : MonoBehaviour
{
    public GameObject menuButtons = null!;
    public GameObject serverListUIContainer = null!;
    public GameObject loadingScreen = null!;
    public TextMeshProUGUI loadingText = null!;
    public AudioSource MenuAudio = null!;

    /// <summary>
    /// The notification on show, if any.
    /// </summary>
    public string? menuNotificationText;

    /// <summary>
    /// On: the loading screen shows and the menu buttons and server list hide. Off: the loading
    /// screen hides and the menu buttons show; a result other than Success is notified.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLoadingScreen(bool isLoading, RoomEnter result = RoomEnter.Error, string overrideMessage = "")
    {
        if (isLoading)
        {
            menuButtons.SetActive(false);
            serverListUIContainer.SetActive(false);
            loadingScreen.SetActive(true);
            return;
        }

        loadingScreen.SetActive(false);
        menuButtons.SetActive(true);
        if (result != RoomEnter.Success)
        {
            DisplayMenuNotification(overrideMessage == "" ? $"Error joining the lobby: {result}." : overrideMessage);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisplayMenuNotification(string notificationText)
    {
        menuNotificationText = notificationText;
        Debug.Log($"[Game] Notification: {notificationText}");
    }
}

public sealed class SteamLobbyManager : MonoBehaviour
{
    public void LoadServerList() => Debug.Log("[Game] Server list reloaded.");
}

/// <summary>
/// A lobby in the server list. Joining waits for the lobby's data from Steam, with a timeout.
/// </summary>
public sealed class LobbySlot : MonoBehaviour
{
    private const int LobbyDataTimeoutFrames = 300;

    private static Coroutine? timeOutLobbyRefreshCoroutine;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void JoinLobbyAfterVerifying(Lobby lobby, SteamId lobbyId)
    {
        GameNetworkManager gameNetworkManager = GameNetworkManager.Instance!;
        UnityEngine.Object.FindObjectOfType<MenuManager>()!.SetLoadingScreen(true);
        gameNetworkManager.waitingForLobbyDataRefresh = true;
        SteamMatchmaking.OnLobbyDataChanged -= OnLobbyDataRefresh;
        SteamMatchmaking.OnLobbyDataChanged += OnLobbyDataRefresh;
        lobby.Refresh();

        if (timeOutLobbyRefreshCoroutine != null)
        {
            gameNetworkManager.StopCoroutine(timeOutLobbyRefreshCoroutine);
        }

        timeOutLobbyRefreshCoroutine = gameNetworkManager.StartCoroutine(TimeOutLobbyRefresh());
    }

    public static void OnLobbyDataRefresh(Lobby lobby)
    {
        GameNetworkManager gameNetworkManager = GameNetworkManager.Instance!;
        SteamMatchmaking.OnLobbyDataChanged -= OnLobbyDataRefresh;
        if (timeOutLobbyRefreshCoroutine != null)
        {
            gameNetworkManager.StopCoroutine(timeOutLobbyRefreshCoroutine);
            timeOutLobbyRefreshCoroutine = null;
        }

        gameNetworkManager.waitingForLobbyDataRefresh = false;
        gameNetworkManager.JoinLobby(lobby, lobby.Id);
    }

    private static IEnumerator TimeOutLobbyRefresh()
    {
        for (int frame = 0; frame < LobbyDataTimeoutFrames; frame++)
        {
            yield return null;
        }

        timeOutLobbyRefreshCoroutine = null;
        GameNetworkManager.Instance!.waitingForLobbyDataRefresh = false;
        SteamMatchmaking.OnLobbyDataChanged -= OnLobbyDataRefresh;
        Debug.Log("[Game] Timed out waiting for the lobby's data.");
        UnityEngine.Object.FindObjectOfType<MenuManager>()?.SetLoadingScreen(false, RoomEnter.Error, "Could not get the lobby's data.");
    }
}
