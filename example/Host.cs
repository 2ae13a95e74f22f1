using System;
using System.Globalization;
using GameNetcodeStuff;
using Steamworks;
using Steamworks.Data;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace CancelJoiningLobby.Example;

/// <summary>
/// Does the host's part and no more: starts the game's MainMenu through the stand-ins, loads the
/// plugin as BepInEx does, and carries out the player's and the network's actions, one frame each.
/// </summary>
public sealed class Host
{
    /// <summary>
    /// The client id that the lobby's host gives this client on approval.
    /// </summary>
    public const ulong LocalClientId = 1;

    private const string CancelButtonName = "CancelJoiningLobby.CancelButton";
    private const string Usage =
        "Commands: join ID [NAME] | lobbydata | steam ok|fail | connect ID | approve | spawn | mouse X Y | click | escape | frame [N] | quit";

    private Lobby? _pickedLobby;

    public Host()
    {
        Engine.Start();
        SteamClient.Init("Player");
        SceneManager.RegisterScene("MainMenu", BuildMainMenu);

        // Made once at start and kept, as the game does.
        GameObject network = new("NetworkManager", typeof(NetworkManager), typeof(GameNetworkManager));
        UnityEngine.Object.DontDestroyOnLoad(network);

        // The loader adds each plugin to its own object, kept across scene loads.
        GameObject loader = new("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(loader);
        loader.AddComponent<Plugin>();

        SceneManager.LoadScene("MainMenu");
        Engine.RunFrame();
    }

    public bool HasQuit { get; private set; }

    public MenuManager? Menu => UnityEngine.Object.FindObjectOfType<MenuManager>();

    /// <summary>
    /// The plugin's Cancel button under the loading screen, if there is one.
    /// </summary>
    public GameObject? CancelButton => Menu?.loadingScreen.transform.Find(CancelButtonName)?.gameObject;

    /// <summary>
    /// Carries out one command, runs one frame (or N for "frame N") and returns the state line.
    /// An unknown command returns the usage line and runs no frame.
    /// </summary>
    public string Run(string command)
    {
        string[] words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int frames = 1;
        switch (words)
        {
            case ["join", var id, .. var name] when ulong.TryParse(id, out ulong lobbyId):
                Lobby lobby = new(lobbyId, name.Length > 0 ? string.Join(' ', name) : $"Lobby {lobbyId}", lobbyId + 1000);
                _pickedLobby = lobby;
                LobbySlot.JoinLobbyAfterVerifying(lobby, lobby.Id);
                break;
            case ["lobbydata"]:
                SteamMatchmaking.DeliverLobbyData();
                break;
            case ["steam", "ok" or "fail"]:
                _pickedLobby?.AnswerJoin(words[1] == "ok" ? RoomEnter.Success : RoomEnter.Error);
                break;
            case ["connect", var id] when ulong.TryParse(id, out ulong hostId):
                GameNetworkManager.Instance!.StartClient(hostId);
                break;
            case ["approve"]:
                NetworkManager.Singleton!.ReceiveConnectionApproved(LocalClientId);
                break;
            case ["spawn"]:
                new GameObject("Player", typeof(PlayerControllerB));
                new GameObject("StartOfRound", typeof(StartOfRound)).GetComponent<StartOfRound>()
                    .OnPlayerConnectedClientRpc(LocalClientId);
                break;
            case ["mouse", var x, var y] when float.TryParse(x, CultureInfo.InvariantCulture, out float mouseX) &&
                                              float.TryParse(y, CultureInfo.InvariantCulture, out float mouseY):
                Mouse.current!.WarpCursorPosition(new Vector2(mouseX, mouseY));
                break;
            case ["click"]:
                Mouse.current!.leftButton.QueuePressAndRelease();
                break;
            case ["escape"]:
                Keyboard.current!.escapeKey.QueuePressAndRelease();
                break;
            case ["frame"]:
                break;
            case ["frame", var count] when int.TryParse(count, out frames) && frames > 0:
                break;
            case ["quit"]:
                Engine.Quit();
                HasQuit = true;
                return State();
            default:
                return Usage;
        }

        for (int i = 0; i < frames; i++)
        {
            Engine.RunFrame();
        }

        return State();
    }

    /// <summary>
    /// loading screen, Cancel button, menu buttons, server list, notification, current lobby,
    /// client and scene.
    /// </summary>
    public string State()
    {
        MenuManager? menu = Menu;
        NetworkManager? network = NetworkManager.Singleton;
        Lobby? lobby = GameNetworkManager.Instance?.currentLobby;
        return string.Join(' ',
            $"loading={OnOff(menu?.loadingScreen)}",
            $"cancel={DescribeCancelButton()}",
            $"buttons={OnOff(menu?.menuButtons)}",
            $"servers={OnOff(menu?.serverListUIContainer)}",
            $"notification={(menu?.menuNotificationText is { } text ? $"\"{text}\"" : "none")}",
            $"lobby={(lobby.HasValue ? lobby.Value.Id.ToString() : "none")}",
            $"client={(network != null && network.IsListening ? "listening" : "stopped")}",
            $"scene={SceneManager.GetActiveScene().name}");
    }

    private static string OnOff(GameObject? gameObject) => gameObject != null && gameObject.activeSelf ? "on" : "off";

    private string DescribeCancelButton()
    {
        GameObject? button = CancelButton;
        if (button == null)
        {
            return "none";
        }

        if (!button.activeInHierarchy)
        {
            return "hidden";
        }

        RectTransform rectTransform = (RectTransform)button.transform;
        Rect rect = rectTransform.rect;
        Vector3 position = rectTransform.position;
        bool highlighted = button.GetComponent<Image>().color != Color.clear;
        return FormattableString.Invariant(
            $"shown({position.x + rect.x},{position.y + rect.y} {rect.width}x{rect.height}{(highlighted ? ",highlighted" : "")})");
    }

    /// <summary>
    /// The game's MainMenu scene: an overlay canvas (1920x1080) with the menu buttons, the server
    /// list and the hidden loading screen, the MenuManager, the server list's manager and the
    /// EventSystem with the lobby button selected.
    /// </summary>
    private static void BuildMainMenu()
    {
        GameObject canvas = new("Canvas", typeof(RectTransform), typeof(Canvas));
        canvas.transform.position = new Vector3(960f, 540f, 0f);
        ((RectTransform)canvas.transform).sizeDelta = new Vector2(1920f, 1080f);

        GameObject menuButtons = Child("MenuButtons", canvas, 1920f, 1080f);
        GameObject serverList = Child("ServerListUIContainer", canvas, 1920f, 1080f);
        GameObject lobbyButton = Child("LobbyButton", serverList, 400f, 40f);
        GameObject loadingScreen = Child("LoadingScreen", canvas, 1920f, 1080f);
        GameObject loadingTextObject = Child("LoadingText", loadingScreen, 400f, 40f);
        TextMeshProUGUI loadingText = loadingTextObject.AddComponent<TextMeshProUGUI>();
        loadingText.text = "Joining lobby...";
        loadingText.fontSize = 24f;
        loadingText.color = new Color(1f, 0.5f, 0f, 1f);
        loadingScreen.SetActive(false);

        GameObject menuObject = new("MenuManager", typeof(AudioSource), typeof(SteamLobbyManager));
        MenuManager menu = menuObject.AddComponent<MenuManager>();
        menu.menuButtons = menuButtons;
        menu.serverListUIContainer = serverList;
        menu.loadingScreen = loadingScreen;
        menu.loadingText = loadingText;
        menu.MenuAudio = menuObject.GetComponent<AudioSource>();

        new GameObject("EventSystem", typeof(EventSystem)).GetComponent<EventSystem>().SetSelectedGameObject(lobbyButton);
    }

    private static GameObject Child(string name, GameObject parent, float width, float height)
    {
        GameObject child = new(name, typeof(RectTransform));
        child.transform.SetParent(parent.transform, false);
        ((RectTransform)child.transform).sizeDelta = new Vector2(width, height);
        return child;
    }
}
