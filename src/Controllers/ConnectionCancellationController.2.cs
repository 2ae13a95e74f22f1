/*
 * Tracks a single server join at a time through ordered stages and, when Cancel is pressed, undoes
 * whatever that stage has already changed before returning the player to the menu they left. A
 * join is captured either from the server-list path (CaptureJoinAttempt, starting at LobbyRefresh)
 * or from a loading screen that opens with a Netcode client already started (starting at
 * NetworkConnecting). External hooks advance the stage: InterceptSteamLobbyJoin,
 * OnLoadingScreenOpening and the Harmony prefix on ConnectionApprovedMessage.Handle.
 * CancelConnectionAttempt then chooses the rollback that fits the stage. All state lives in static
 * fields, and an increasing attempt ID stops late Steam callbacks from acting on a newer or
 * cancelled attempt. Private game members are reached through reflection handles that Initialize
 * resolves and Cleanup clears.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using HarmonyLib;
using Steamworks;
using Steamworks.Data;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace CancelJoiningLobby.Controllers;

/// <summary>
/// Owns the temporary, join-specific cancellation window and the cleanup state that must be rolled back.
/// </summary>
internal static class ConnectionCancellationController
{
    /// <summary>
    /// Binding flags shared by every reflection lookup below; the static non-public flags also find
    /// this class's own Harmony patch methods.
    /// </summary>
    private const BindingFlags InstanceNonPublic = BindingFlags.Instance | BindingFlags.NonPublic;
    private const BindingFlags InstancePublic = BindingFlags.Instance | BindingFlags.Public;
    private const BindingFlags StaticNonPublic = BindingFlags.Static | BindingFlags.NonPublic;

    /// <summary>
    /// Private GameNetworkManager members resolved once by Initialize; each stays null until then
    /// and again after Cleanup, and every invoke helper checks for null before use.
    /// </summary>
    private static MethodInfo _setInstanceValuesBackToDefaultMethod;
    private static MethodInfo _startDisconnectMethod;
    private static MethodInfo _resetGameValuesToDefaultMethod;
    private static MethodInfo _currentLobbySetterMethod;
    /// <summary>
    /// Static field, so it is read and written with a null target. It holds the coroutine that
    /// times out a lobby data refresh.
    /// </summary>
    private static FieldInfo _timeOutLobbyRefreshCoroutineField;

    /// <summary>
    /// The client NetworkManager admitted for the current attempt. ConnectionApprovedHandlePrefix
    /// and ShouldRunLocalPlayerAssignment compare NetworkManager.Singleton to it by reference.
    /// </summary>
    private static NetworkManager _joinNetworkManager;
    /// <summary>
    /// The manager whose shutdown is being awaited. Before approval OnClientStopped is subscribed
    /// to it; after approval the ShutdownInternal postfix matches against it instead.
    /// </summary>
    private static NetworkManager _networkManagerAwaitingShutdown;
    private static MenuManager _joinMenuManager;
    /// <summary>
    /// UI selection captured at join time; it is reselected only if it is still active in the
    /// hierarchy.
    /// </summary>
    private static GameObject _previousMenuSelection;
    /// <summary>
    /// Lobby captured on the server-list path. It stays null on the fallback path, so neither
    /// InterceptSteamLobbyJoin nor IsActiveJoinAttempt ever matches that attempt.
    /// </summary>
    private static Lobby? _activeJoinLobby;
    private static JoinStage _joinStage;
    /// <summary>
    /// Pre-incremented for each new attempt, so the first attempt gets ID 1; an active ID of 0
    /// means no attempt is tracked.
    /// </summary>
    private static int _nextJoinAttemptId;
    private static int _activeJoinAttemptId;
    private static bool _joinAttemptTracked;
    /// <summary>
    /// True while a rollback runs. Most entry points return early while it is set, so their own
    /// callbacks, such as the loading screen closing, do not clear state mid-rollback.
    /// </summary>
    private static bool _cancellationInProgress;
    /// <summary>
    /// Marks a cancellation after server approval. Completion then goes through a MainMenu scene
    /// reload instead of restoring the captured menu.
    /// </summary>
    private static bool _postApprovalCancellation;
    /// <summary>
    /// True from the start of a Steam lobby join until lobby.Join completes or throws.
    /// ClearJoinAttempt and the cancel paths do not reset it, so a new attempt made while it is set
    /// is cancelled back to the menu.
    /// </summary>
    private static bool _steamJoinOperationPending;
    /// <summary>
    /// Exposed through ShouldSuppressMenuNotification. It is true only while ReturnToCapturedMenu
    /// closes the loading screen.
    /// </summary>
    private static bool _suppressMenuNotification;
    /// <summary>
    /// Active states captured by CaptureMenuState and reapplied by RestoreJoinMenuState.
    /// </summary>
    private static bool _originalMenuButtonsActive;
    private static bool _originalServerListActive;
    private static bool _originalLoadingScreenActive;
    private static float _originalMenuAudioVolume;
    /// <summary>
    /// Separates "no audio source was captured" from a captured volume of 0, so a missing source is
    /// never given a volume.
    /// </summary>
    private static bool _menuAudioStateCaptured;

    /// <summary>
    /// Stages advance in declared order, except that the fallback path starts at NetworkConnecting.
    /// None means no attempt, and CancelConnectionAttempt ignores it.
    /// </summary>
    private enum JoinStage
    {
        None,
        LobbyRefresh,
        SteamLobbyJoin,
        NetworkConnecting,
        JoiningServer
    }

    /// <summary>
    /// Handles Netcode's client-stopped event after a cancellation before approval. It unsubscribes
    /// first so it runs only once per shutdown.
    /// </summary>
    private static void OnClientStopped(bool wasServer)
    {
        UnsubscribeClientStopped();

        // After approval, completion belongs to the ShutdownInternal postfix, so this handler
        // leaves state alone.
        if (_postApprovalCancellation)
        {
            return;
        }

        // Sets the disconnect reason code to 0 and the message to empty before the menu is
        // restored.
        ResetDisconnectReason();
        ReturnToCapturedMenu();
        Plugin.Log.LogInfo("[CancelJoiningLobby] Restored the previous menu after cancellation.");
        FinishCancellationToMenu();
    }

    /// <summary>
    /// Finishes a post-approval cancellation once Netcode has stopped, or straight away if it had
    /// already stopped. It resets game values through reflection, then loads MainMenu. Both
    /// cancellation flags stay set until OnMainMenuLoadedAfterCancellation sees that scene, so
    /// round setup keeps being skipped during the load. On either failure path the flags are
    /// cleared at once and no scene is loaded.
    /// </summary>
    private static void CompletePostApprovalCancellation()
    {
        if (!_postApprovalCancellation)
        {
            return;
        }

        GameNetworkManager gameNetworkManager = GameNetworkManager.Instance;
        if (gameNetworkManager == null)
        {
            Plugin.Log.LogError("[CancelJoiningLobby] GameNetworkManager was unavailable after cancelling late in the join; could not return to MainMenu.");
            ClearJoinAttempt();
            _cancellationInProgress = false;
            _postApprovalCancellation = false;
            return;
        }

        if (!ResetGameValuesToDefault(gameNetworkManager))
        {
            Plugin.Log.LogError("[CancelJoiningLobby] Could not reset game state after cancelling late in the join.");
            ClearJoinAttempt();
            _cancellationInProgress = false;
            _postApprovalCancellation = false;
            return;
        }

        ResetDisconnectReason();
        ClearJoinAttempt();
        // Removing before adding keeps exactly one registration, even if this runs twice before
        // the scene loads.
        SceneManager.sceneLoaded -= OnMainMenuLoadedAfterCancellation;
        SceneManager.sceneLoaded += OnMainMenuLoadedAfterCancellation;
        SceneManager.LoadScene("MainMenu");
    }

    /// <summary>
    /// Ignores loads of any other scene. It clears the cancellation flags and unsubscribes only
    /// once MainMenu itself has loaded.
    /// </summary>
    private static void OnMainMenuLoadedAfterCancellation(Scene scene, LoadSceneMode mode)
    {
        if (!string.Equals(scene.name, "MainMenu", StringComparison.Ordinal))
        {
            return;
        }

        SceneManager.sceneLoaded -= OnMainMenuLoadedAfterCancellation;
        _cancellationInProgress = false;
        _postApprovalCancellation = false;
        Plugin.Log.LogInfo("[CancelJoiningLobby] Cancelled after server approval; returned to MainMenu.");
    }

    /// <summary>
    /// Closes the loading screen through the game's own SetLoadingScreen while suppression is on,
    /// then reapplies the captured UI state. The finally block turns suppression off even if the
    /// call throws.
    /// </summary>
    private static void ReturnToCapturedMenu()
    {
        MenuManager menuManager = _joinMenuManager;
        if (menuManager == null)
        {
            Plugin.Log.LogError("[CancelJoiningLobby] Saved menu state was unavailable after cancellation; could not restore the previous menu.");
            return;
        }

        _suppressMenuNotification = true;
        try
        {
            menuManager.SetLoadingScreen(false, RoomEnter.Error, "");
        }
        finally
        {
            _suppressMenuNotification = false;
        }

        RestoreJoinMenuState();
        // Refreshes only when the server list was open at capture time, so a join started from
        // elsewhere does not reload it.
        if (_originalServerListActive)
        {
            RefreshServerList();
        }
    }

    /// <summary>
    /// Each object is null-checked on its own, so one destroyed object does not stop the others
    /// from being restored. Audio volume is restored only if a source existed at capture.
    /// </summary>
    private static void RestoreJoinMenuState()
    {
        if (_joinMenuManager == null)
        {
            return;
        }

        if (_joinMenuManager.loadingScreen != null)
        {
            _joinMenuManager.loadingScreen.SetActive(_originalLoadingScreenActive);
        }

        if (_joinMenuManager.menuButtons != null)
        {
            _joinMenuManager.menuButtons.SetActive(_originalMenuButtonsActive);
        }

        if (_joinMenuManager.serverListUIContainer != null)
        {
            _joinMenuManager.serverListUIContainer.SetActive(_originalServerListActive);
        }

        if (_menuAudioStateCaptured && _joinMenuManager.MenuAudio != null)
        {
            _joinMenuManager.MenuAudio.volume = _originalMenuAudioVolume;
        }

        if (EventSystem.current != null
            && _previousMenuSelection != null
            && _previousMenuSelection.activeInHierarchy)
        {
            EventSystem.current.SetSelectedGameObject(_previousMenuSelection);
        }
    }

    /// <summary>
    /// Looks up the scene's SteamLobbyManager by type and reloads its list. If none exists, it logs
    /// and returns without refreshing.
    /// </summary>
    private static void RefreshServerList()
    {
        SteamLobbyManager steamLobbyManager = UnityEngine.Object.FindObjectOfType<SteamLobbyManager>();
        if (steamLobbyManager == null)
        {
            Plugin.Log.LogError("[CancelJoiningLobby] Could not find the server list to refresh it after cancellation.");
            return;
        }

        steamLobbyManager.LoadServerList();
        Plugin.Log.LogInfo("[CancelJoiningLobby] Refreshed the server list after cancellation.");
    }

    /// <summary>
    /// True only during the SetLoadingScreen call inside ReturnToCapturedMenu.
    /// </summary>
    internal static bool ShouldSuppressMenuNotification => _suppressMenuNotification;

    /// <summary>
    /// Resolves the private game members used for cleanup. It returns false on the first lookup
    /// exception or the first missing member, checked in a fixed order; handles resolved before
    /// that point stay assigned.
    /// </summary>
    internal static bool Initialize()
    {
        try
        {
            _setInstanceValuesBackToDefaultMethod = typeof(GameNetworkManager).GetMethod("SetInstanceValuesBackToDefault", InstanceNonPublic);
            _startDisconnectMethod = typeof(GameNetworkManager).GetMethod("StartDisconnect", InstanceNonPublic);
            _resetGameValuesToDefaultMethod = typeof(GameNetworkManager).GetMethod("ResetGameValuesToDefault", InstanceNonPublic);
            // The property itself is public, but its setter may not be, so GetSetMethod is asked
            // to include non-public setters.
            _currentLobbySetterMethod = typeof(GameNetworkManager)
                .GetProperty("currentLobby", InstancePublic)?.GetSetMethod(nonPublic: true);
            // Read from LobbySlot, not GameNetworkManager, with static binding.
            _timeOutLobbyRefreshCoroutineField = typeof(LobbySlot)
                .GetField("timeOutLobbyRefreshCoroutine", StaticNonPublic);
        }
        catch (Exception exception)
        {
            Plugin.Log.LogError($"[CancelJoiningLobby] Failed to find the Lethal Company join cleanup methods: {exception}");
            return false;
        }

        if (_setInstanceValuesBackToDefaultMethod == null)
        {
            Plugin.Log.LogError("[CancelJoiningLobby] GameNetworkManager.SetInstanceValuesBackToDefault was not found.");
            return false;
        }

        if (_startDisconnectMethod == null)
        {
            Plugin.Log.LogError("[CancelJoiningLobby] GameNetworkManager.StartDisconnect was not found.");
            return false;
        }

        if (_resetGameValuesToDefaultMethod == null)
        {
            Plugin.Log.LogError("[CancelJoiningLobby] GameNetworkManager.ResetGameValuesToDefault was not found.");
            return false;
        }

        if (_currentLobbySetterMethod == null)
        {
            Plugin.Log.LogError("[CancelJoiningLobby] GameNetworkManager.currentLobby setter was not found.");
            return false;
        }

        if (_timeOutLobbyRefreshCoroutineField == null)
        {
            Plugin.Log.LogError("[CancelJoiningLobby] LobbySlot.timeOutLobbyRefreshCoroutine was not found.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Hooks the two Netcode events that decide whether the Cancel button should still be available.
    /// </summary>
    internal static bool InstallConnectionLifecycleHooks(Harmony harmony)
    {
        if (harmony == null)
        {
            Plugin.Log.LogError("[CancelJoiningLobby] Harmony was unavailable; connection hooks were not installed.");
            return false;
        }

        try
        {
            // Looked up by name with throwOnError false, so a missing type yields null and is
            // logged instead of throwing.
            Type approvedMessageType = typeof(NetworkManager).Assembly
                .GetType("Unity.Netcode.ConnectionApprovedMessage", throwOnError: false);
            if (approvedMessageType == null)
            {
                Plugin.Log.LogError("[CancelJoiningLobby] Unity.Netcode.ConnectionApprovedMessage was not found.");
                return false;
            }

            MethodInfo approvedMessageHandle = approvedMessageType
                .GetMethod("Handle", InstancePublic);
            MethodInfo approvedMessagePrefix = typeof(ConnectionCancellationController)
                .GetMethod(nameof(ConnectionApprovedHandlePrefix), StaticNonPublic);
            MethodInfo shutdownInternal = typeof(NetworkManager)
                .GetMethod("ShutdownInternal", InstanceNonPublic);
            MethodInfo shutdownInternalPostfix = typeof(ConnectionCancellationController)
                .GetMethod(nameof(NetworkManagerShutdownInternalPostfix), StaticNonPublic);

            if (approvedMessageHandle == null)
            {
                Plugin.Log.LogError("[CancelJoiningLobby] Unity.Netcode.ConnectionApprovedMessage.Handle was not found.");
                return false;
            }

            if (approvedMessagePrefix == null)
            {
                Plugin.Log.LogError("[CancelJoiningLobby] ConnectionCancellationController.ConnectionApprovedHandlePrefix was not found.");
                return false;
            }

            if (shutdownInternal == null)
            {
                Plugin.Log.LogError("[CancelJoiningLobby] Unity.Netcode.NetworkManager.ShutdownInternal was not found.");
                return false;
            }

            if (shutdownInternalPostfix == null)
            {
                Plugin.Log.LogError("[CancelJoiningLobby] ConnectionCancellationController.NetworkManagerShutdownInternalPostfix was not found.");
                return false;
            }

            // The prefix runs before Netcode handles approval, so the stage is already
            // JoiningServer when approval takes effect. The postfix runs after ShutdownInternal
            // returns. If the second Patch throws, the first patch stays installed and the method
            // still returns false.
            harmony.Patch(
                approvedMessageHandle,
                prefix: new HarmonyMethod(approvedMessagePrefix));
            harmony.Patch(
                shutdownInternal,
                postfix: new HarmonyMethod(shutdownInternalPostfix));

            return true;
        }
        catch (Exception exception)
        {
            Plugin.Log.LogError($"[CancelJoiningLobby] Failed to install connection hooks: {exception}");
            return false;
        }
    }

    /// <summary>
    /// Starts tracking a join from the server list. A previous attempt is cleared, the menu is
    /// captured, and a new ID is assigned at stage LobbyRefresh. If _nextJoinAttemptId was 4, this
    /// attempt becomes 5.
    /// </summary>
    internal static void CaptureJoinAttempt(Lobby lobby)
    {
        if (_cancellationInProgress)
        {
            return;
        }

        GameNetworkManager gameNetworkManager = GameNetworkManager.Instance;
        // With no GameNetworkManager, or with Steam disabled, nothing can be cancelled, so any
        // earlier attempt is dropped as well.
        if (gameNetworkManager == null || gameNetworkManager.disableSteam)
        {
            ClearJoinAttempt();
            return;
        }

        // A refresh already in flight leaves the existing attempt exactly as it is.
        if (gameNetworkManager.waitingForLobbyDataRefresh)
        {
            return;
        }

        MenuManager menuManager = UnityEngine.Object.FindObjectOfType<MenuManager>();
        if (!CanCaptureMenuState(menuManager))
        {
            ClearJoinAttempt();
            return;
        }

        ClearJoinAttempt();
        CaptureMenuState(menuManager);
        _activeJoinLobby = lobby;
        _activeJoinAttemptId = ++_nextJoinAttemptId;
        _joinAttemptTracked = true;
        _joinStage = JoinStage.LobbyRefresh;
        // The cancel controls stay hidden until OnLoadingScreenOpened confirms that the loading
        // screen is up.
        CancelButtonController.Hide();
    }

    /// <summary>
    /// Runs as the loading screen opens. For a tracked attempt it only moves SteamLobbyJoin to
    /// NetworkConnecting, once a client has really started. For an untracked one it captures a new
    /// attempt directly at NetworkConnecting.
    /// </summary>
    internal static void OnLoadingScreenOpening(MenuManager menuManager)
    {
        if (_cancellationInProgress || menuManager == null)
        {
            return;
        }

        if (_joinAttemptTracked)
        {
            // During LobbyRefresh the loading screen opens before any client exists, so there is
            // nothing to record yet.
            if (_joinStage == JoinStage.LobbyRefresh)
            {
                return;
            }

            if (_joinStage != JoinStage.SteamLobbyJoin || !TryGetStartedClient(out NetworkManager joinedNetworkManager))
            {
                return;
            }

            _joinNetworkManager = joinedNetworkManager;
            _joinStage = JoinStage.NetworkConnecting;
            return;
        }

        // Fallback for enter-on-focus or another path that opens loading without the list callback.
        if (!CanCaptureMenuState(menuManager) || !TryGetStartedClient(out NetworkManager networkManager))
        {
            return;
        }

        CaptureMenuState(menuManager);
        // No lobby is known on this path, so Steam interception and the async ID guard never match
        // this attempt.
        _activeJoinLobby = null;
        _activeJoinAttemptId = ++_nextJoinAttemptId;
        _joinAttemptTracked = true;
        _joinStage = JoinStage.NetworkConnecting;
        _joinNetworkManager = networkManager;
        CancelButtonController.Hide();
    }

    /// <summary>
    /// Reveals the cancel controls only after Lethal Company has actually opened the loading screen.
    /// </summary>
    internal static void OnLoadingScreenOpened(MenuManager menuManager)
    {
        if (!_joinAttemptTracked || _cancellationInProgress)
        {
            return;
        }

        // A manager captured by CaptureMenuState is kept; the argument only fills an empty slot.
        if (_joinMenuManager == null)
        {
            _joinMenuManager = menuManager;
        }

        if (!CancelButtonController.Show(menuManager))
        {
            Plugin.Log.LogError("[CancelJoiningLobby] Cancel controls could not be shown.");
        }
    }

    /// <summary>
    /// Returning true means this method has taken over the Steam lobby join; false leaves it to the
    /// normal game flow. It acts only in LobbyRefresh and only for the lobby whose ID matches the
    /// captured one.
    /// </summary>
    internal static bool InterceptSteamLobbyJoin(GameNetworkManager gameNetworkManager, Lobby lobby)
    {
        if (!_joinAttemptTracked
            || _cancellationInProgress
            || _joinStage != JoinStage.LobbyRefresh
            || !_activeJoinLobby.HasValue
            || _activeJoinLobby.Value.Id.Value != lobby.Id.Value)
        {
            return false;
        }

        // A previous lobby.Join has not returned yet, so this attempt is rolled back instead of
        // starting a second request.
        if (_steamJoinOperationPending)
        {
            Plugin.Log.LogWarning("[CancelJoiningLobby] A previous Steam lobby request is still finishing. Returned to the previous menu without starting another join.");
            CancelBeforeSteamLobbyJoin();
            return true;
        }

        // The game already holds a current lobby, so tracking is dropped and the normal flow joins
        // without cancellation support.
        if (gameNetworkManager.currentLobby.HasValue)
        {
            ClearJoinAttempt();
            return false;
        }

        if (!SetCurrentLobby(gameNetworkManager, lobby))
        {
            Plugin.Log.LogError("[CancelJoiningLobby] Could not set the current Steam lobby. Continuing with the normal game join without cancellation support.");
            ClearJoinAttempt();
            return false;
        }

        // The display name comes from the lobby's "name" data.
        gameNetworkManager.steamLobbyName = lobby.GetData("name");
        _joinStage = JoinStage.SteamLobbyJoin;
        _steamJoinOperationPending = true;
        // The ID is copied so the async continuation can tell whether this attempt is still the
        // active one. The task is discarded, but JoinSteamLobbyAsync catches exceptions from the
        // join itself.
        int joinAttemptId = _activeJoinAttemptId;
        _ = JoinSteamLobbyAsync(gameNetworkManager, lobby, joinAttemptId);
        return true;
    }

    /// <summary>
    /// Any loading-screen close outside a rollback ends tracking. A close made by
    /// ReturnToCapturedMenu happens while _cancellationInProgress is true, so it is ignored here.
    /// </summary>
    internal static void OnLoadingScreenClosed()
    {
        if (!_joinAttemptTracked || _cancellationInProgress)
        {
            return;
        }

        ClearJoinAttempt();
    }

    /// <summary>
    /// Sends the cancel request to the rollback for the current stage. Stage None, or a rollback
    /// already running, does nothing.
    /// </summary>
    internal static void CancelConnectionAttempt()
    {
        if (!_joinAttemptTracked || _cancellationInProgress)
        {
            return;
        }

        switch (_joinStage)
        {
            case JoinStage.LobbyRefresh:
                CancelLobbyRefresh();
                break;
            case JoinStage.SteamLobbyJoin:
                CancelSteamLobbyJoin();
                break;
            case JoinStage.NetworkConnecting:
                CancelNetworkConnectionBeforeApproval();
                break;
            case JoinStage.JoiningServer:
                CancelNetworkConnectionAfterApproval();
                break;
        }
    }

    /// <summary>
    /// Unsubscribes the client-stopped handler before its manager reference is cleared, then resets
    /// every flag, including those that ClearJoinAttempt leaves alone, and drops the reflection
    /// handles.
    /// </summary>
    internal static void Cleanup()
    {
        StopTrackingJoinNetwork();
        UnsubscribeClientStopped();
        CancelButtonController.Cleanup();
        SceneManager.sceneLoaded -= OnMainMenuLoadedAfterCancellation;
        ClearTrackedJoinState();
        _setInstanceValuesBackToDefaultMethod = null;
        _startDisconnectMethod = null;
        _resetGameValuesToDefaultMethod = null;
        _currentLobbySetterMethod = null;
        _timeOutLobbyRefreshCoroutineField = null;
        _cancellationInProgress = false;
        _steamJoinOperationPending = false;
        _suppressMenuNotification = false;
        _postApprovalCancellation = false;
    }

    /// <summary>
    /// Accepts only the exact client singleton whose attempt was admitted by the local loading screen.
    /// </summary>
    private static bool TryGetStartedClient(out NetworkManager networkManager)
    {
        GameNetworkManager gameNetworkManager = GameNetworkManager.Instance;
        networkManager = NetworkManager.Singleton;
        return gameNetworkManager != null
            && gameNetworkManager.localClientWaitingForApproval
            && networkManager != null
            && networkManager.IsClient
            && networkManager.IsListening
            && !networkManager.IsServer;
    }

    /// <summary>
    /// Only these three objects are required because restore toggles each of them; the audio source
    /// and selection are optional.
    /// </summary>
    private static bool CanCaptureMenuState(MenuManager menuManager)
    {
        return menuManager != null
            && menuManager.menuButtons != null
            && menuManager.serverListUIContainer != null
            && menuManager.loadingScreen != null;
    }

    /// <summary>
    /// The selection is stored as null when there is no current EventSystem.
    /// </summary>
    private static void CaptureMenuState(MenuManager menuManager)
    {
        _joinMenuManager = menuManager;
        _originalMenuButtonsActive = menuManager.menuButtons.activeSelf;
        _originalServerListActive = menuManager.serverListUIContainer.activeSelf;
        _originalLoadingScreenActive = menuManager.loadingScreen.activeSelf;
        _menuAudioStateCaptured = menuManager.MenuAudio != null;
        if (_menuAudioStateCaptured)
        {
            _originalMenuAudioVolume = menuManager.MenuAudio.volume;
        }

        _previousMenuSelection = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
    }

    /// <summary>
    /// Stops the refresh-timeout coroutine, if any, and clears the static field. A null coroutine
    /// counts as success. StopCoroutine is called on GameNetworkManager, and Unity only stops a
    /// coroutine through the behaviour that started it.
    /// </summary>
    private static bool StopLobbyRefreshTimeout(GameNetworkManager gameNetworkManager)
    {
        if (_timeOutLobbyRefreshCoroutineField == null)
        {
            Plugin.Log.LogError("[CancelJoiningLobby] LobbySlot.timeOutLobbyRefreshCoroutine is unavailable.");
            return false;
        }

        try
        {
            Coroutine coroutine = _timeOutLobbyRefreshCoroutineField.GetValue(null) as Coroutine;
            if (coroutine != null)
            {
                gameNetworkManager.StopCoroutine(coroutine);
                _timeOutLobbyRefreshCoroutineField.SetValue(null, null);
            }

            return true;
        }
        catch (Exception exception)
        {
            Plugin.Log.LogError($"[CancelJoiningLobby] Failed to stop the lobby refresh timeout: {exception}");
            return false;
        }
    }

    /// <summary>
    /// The lobby is boxed into the argument array; exceptions are logged and reported as false.
    /// </summary>
    private static bool SetCurrentLobby(GameNetworkManager gameNetworkManager, Lobby lobby)
    {
        if (_currentLobbySetterMethod == null)
        {
            Plugin.Log.LogError("[CancelJoiningLobby] GameNetworkManager.currentLobby setter is unavailable.");
            return false;
        }

        try
        {
            _currentLobbySetterMethod.Invoke(gameNetworkManager, new object[] { lobby });
            return true;
        }
        catch (Exception exception)
        {
            Plugin.Log.LogError($"[CancelJoiningLobby] Failed to set the current Steam lobby: {exception}");
            return false;
        }
    }

    /// <summary>
    /// Acts only when the game's current lobby has the captured lobby's ID, so a lobby set by some
    /// other flow is left alone.
    /// </summary>
    private static void ClearCurrentLobbyIfMatches(GameNetworkManager gameNetworkManager)
    {
        if (!_activeJoinLobby.HasValue
            || !gameNetworkManager.currentLobby.HasValue
            || gameNetworkManager.currentLobby.Value.Id.Value != _activeJoinLobby.Value.Id.Value)
        {
            return;
        }

        // GameNetworkManager clears this set only during scene login. Once the stock flow
        // returns to the menu, any leftover ID could suppress a later lobby-slot creation.
        gameNetworkManager.SetCurrentLobbyNull();
        gameNetworkManager.steamIdsInLobby.Clear();
    }

    /// <summary>
    /// Thin named wrappers so that each reflected call logs under its own member name.
    /// </summary>
    private static bool ResetGameNetworkManagerState(GameNetworkManager gameNetworkManager)
    {
        return InvokeGameNetworkManagerMethod(
            _setInstanceValuesBackToDefaultMethod,
            gameNetworkManager,
            "GameNetworkManager.SetInstanceValuesBackToDefault");
    }

    private static bool StartVanillaDisconnectCleanup(GameNetworkManager gameNetworkManager)
    {
        return InvokeGameNetworkManagerMethod(
            _startDisconnectMethod,
            gameNetworkManager,
            "GameNetworkManager.StartDisconnect");
    }

    private static bool ResetGameValuesToDefault(GameNetworkManager gameNetworkManager)
    {
        return InvokeGameNetworkManagerMethod(
            _resetGameValuesToDefaultMethod,
            gameNetworkManager,
            "GameNetworkManager.ResetGameValuesToDefault");
    }

    /// <summary>
    /// Calls a parameterless instance method and never rethrows. A TargetInvocationException is
    /// unwrapped so that the log shows the exception the game method actually threw.
    /// </summary>
    private static bool InvokeGameNetworkManagerMethod(
        MethodInfo gameNetworkManagerMethod,
        GameNetworkManager gameNetworkManager,
        string memberName)
    {
        if (gameNetworkManagerMethod == null)
        {
            Plugin.Log.LogError($"[CancelJoiningLobby] {memberName} is unavailable.");
            return false;
        }

        try
        {
            gameNetworkManagerMethod.Invoke(gameNetworkManager, null);
            return true;
        }
        catch (TargetInvocationException exception)
        {
            Exception innerException = exception.InnerException ?? exception;
            Plugin.Log.LogError($"[CancelJoiningLobby] {memberName} failed: {innerException}");
            return false;
        }
        catch (Exception exception)
        {
            Plugin.Log.LogError($"[CancelJoiningLobby] {memberName} failed: {exception}");
            return false;
        }
    }

    /// <summary>
    /// Unsubscribing first ensures that only one manager holds the handler at a time.
    /// </summary>
    private static void SubscribeClientStopped(NetworkManager networkManager)
    {
        UnsubscribeClientStopped();
        _networkManagerAwaitingShutdown = networkManager;
        _networkManagerAwaitingShutdown.OnClientStopped += OnClientStopped;
    }

    private static void UnsubscribeClientStopped()
    {
        if (_networkManagerAwaitingShutdown == null)
        {
            return;
        }

        _networkManagerAwaitingShutdown.OnClientStopped -= OnClientStopped;
        _networkManagerAwaitingShutdown = null;
    }

    /// <summary>
    /// Only forgets the reference; it does not touch Netcode itself.
    /// </summary>
    private static void StopTrackingJoinNetwork()
    {
        _joinNetworkManager = null;
    }

    /// <summary>
    /// Guards asynchronous Steam callbacks before any restored or late state is reused.
    /// </summary>
    private static bool IsActiveJoinAttempt(int joinAttemptId, Lobby lobby)
    {
        // If attempt 3 is awaiting Join and the user cancels, ClearTrackedJoinState sets the
        // active ID to 0. This check then fails, and a late success is simply left.
        return _joinAttemptTracked
            && !_cancellationInProgress
            && _activeJoinAttemptId == joinAttemptId
            && _activeJoinLobby.HasValue
            && _activeJoinLobby.Value.Id.Value == lobby.Id.Value;
    }

    /// <summary>
    /// Tracking is cleared before the flag drops, so callbacks that check _cancellationInProgress
    /// find no attempt to act on.
    /// </summary>
    private static void FinishCancellationToMenu()
    {
        ClearJoinAttempt();
        _cancellationInProgress = false;
    }

    /// <summary>
    /// Hides the controls and forgets the client as well. ClearTrackedJoinState alone is used by
    /// Cleanup after the controls have already been cleaned up.
    /// </summary>
    private static void ClearJoinAttempt()
    {
        CancelButtonController.Hide();
        StopTrackingJoinNetwork();
        ClearTrackedJoinState();
    }

    /// <summary>
    /// The captured active states are not reset here; they are read only after a new capture has
    /// overwritten them.
    /// </summary>
    private static void ClearTrackedJoinState()
    {
        _joinAttemptTracked = false;
        _activeJoinAttemptId = 0;
        _activeJoinLobby = null;
        _joinStage = JoinStage.None;
        _joinMenuManager = null;
        _previousMenuSelection = null;
        _menuAudioStateCaptured = false;
        _originalMenuAudioVolume = 0f;
    }

    /// <summary>
    /// Does nothing if there is no GameNetworkManager.
    /// </summary>
    private static void ResetDisconnectReason()
    {
        GameNetworkManager gameNetworkManager = GameNetworkManager.Instance;
        if (gameNetworkManager == null)
        {
            return;
        }

        gameNetworkManager.disconnectReason = 0;
        gameNetworkManager.disconnectionReasonMessage = string.Empty;
    }

    /// <summary>
    /// Returns false only during a post-approval cancellation, including the MainMenu load window
    /// that lasts until OnMainMenuLoadedAfterCancellation clears the flags.
    /// </summary>
    internal static bool ShouldRunStartOfRoundOnEnable()
    {
        if (!_cancellationInProgress || !_postApprovalCancellation)
        {
            return true;
        }

        Plugin.Log.LogInfo("[CancelJoiningLobby] Skipped round callback setup while cancellation was shutting the client down.");
        return false;
    }

    /// <summary>
    /// Acts only in JoiningServer, for the local client on a non-host instance. A running
    /// cancellation skips the assignment. Otherwise, once assignment begins for the attempt's own
    /// manager, tracking is cleared so Cancel can no longer be used; the assignment still runs.
    /// </summary>
    internal static bool ShouldRunLocalPlayerAssignment(StartOfRound startOfRound, ulong clientId)
    {
        if (!_joinAttemptTracked
            || _joinStage != JoinStage.JoiningServer
            || startOfRound == null)
        {
            return true;
        }

        NetworkManager networkManager = NetworkManager.Singleton;
        if (networkManager == null || startOfRound.IsServer || startOfRound.IsHost || clientId != networkManager.LocalClientId)
        {
            return true;
        }

        if (_cancellationInProgress)
        {
            Plugin.Log.LogInfo("[CancelJoiningLobby] Skipped local player assignment because cancellation was already in progress.");
            return false;
        }

        if (networkManager != _joinNetworkManager)
        {
            return true;
        }

        Plugin.Log.LogInfo("[CancelJoiningLobby] Local player assignment started; Cancel is now disabled.");
        ClearJoinAttempt();
        return true;
    }

    /// <summary>
    /// Awaits the Steam join and clears the pending flag whether it succeeds or throws. A stale
    /// attempt only leaves a lobby it managed to enter. An active attempt either starts the Netcode
    /// client to the lobby owner, or leaves the lobby and closes the loading screen with an error.
    /// </summary>
    private static async Task JoinSteamLobbyAsync(GameNetworkManager gameNetworkManager, Lobby lobby, int joinAttemptId)
    {
        RoomEnter result;
        try
        {
            result = await lobby.Join();
        }
        catch (Exception exception)
        {
            _steamJoinOperationPending = false;
            Plugin.Log.LogError($"[CancelJoiningLobby] Steam lobby request failed: {exception}");
            if (IsActiveJoinAttempt(joinAttemptId, lobby))
            {
                gameNetworkManager.LeaveCurrentSteamLobby();
                gameNetworkManager.steamLobbyName = SteamClient.Name;
                MenuManager menuManager = UnityEngine.Object.FindObjectOfType<MenuManager>();
                if (menuManager != null)
                {
                    // When no MenuManager is found, the attempt is cleared directly, since no
                    // loading screen can be closed.
                    menuManager.SetLoadingScreen(false, RoomEnter.Error, "The host has not loaded or has already landed their ship.");
                }
                else
                {
                    ClearJoinAttempt();
                }
            }

            return;
        }

        // Cleared before the activity check, so even a stale completion lets a later attempt
        // proceed.
        _steamJoinOperationPending = false;

        if (!IsActiveJoinAttempt(joinAttemptId, lobby))
        {
            if (result == RoomEnter.Success)
            {
                try
                {
                    lobby.Leave();
                }
                catch (Exception exception)
                {
                    Plugin.Log.LogError($"[CancelJoiningLobby] Failed to leave a Steam lobby that finished after cancellation: {exception}");
                }
            }

            return;
        }

        if (gameNetworkManager == null)
        {
            ClearJoinAttempt();
            return;
        }

        if (result == RoomEnter.Success)
        {
            // The stage stays SteamLobbyJoin until OnLoadingScreenOpening sees a started client
            // and moves it to NetworkConnecting.
            gameNetworkManager.StartClient(lobby.Owner.Id);
            return;
        }

        gameNetworkManager.LeaveCurrentSteamLobby();
        gameNetworkManager.steamLobbyName = SteamClient.Name;
        MenuManager fallbackMenuManager = UnityEngine.Object.FindObjectOfType<MenuManager>();
        if (fallbackMenuManager != null)
        {
            fallbackMenuManager.SetLoadingScreen(false, RoomEnter.Error, "The host has not loaded or has already landed their ship.");
        }
        else
        {
            ClearJoinAttempt();
        }
    }

    /// <summary>
    /// Sets the flag and hides Cancel first. If the timeout cannot be stopped, both are undone and
    /// the attempt continues. Otherwise the wait flag is cleared and the refresh handler is removed
    /// from OnLobbyDataChanged, so later lobby data does not carry on the join.
    /// </summary>
    private static void CancelLobbyRefresh()
    {
        _cancellationInProgress = true;
        CancelButtonController.Hide();

        GameNetworkManager gameNetworkManager = GameNetworkManager.Instance;
        if (gameNetworkManager == null || !StopLobbyRefreshTimeout(gameNetworkManager))
        {
            _cancellationInProgress = false;
            CancelButtonController.Show(_joinMenuManager);
            Plugin.Log.LogError("[CancelJoiningLobby] Could not cancel while getting server information because the lobby refresh timeout could not be stopped.");
            return;
        }

        gameNetworkManager.waitingForLobbyDataRefresh = false;
        SteamMatchmaking.OnLobbyDataChanged -= LobbySlot.OnLobbyDataRefresh;

        ReturnToCapturedMenu();
        Plugin.Log.LogInfo("[CancelJoiningLobby] Cancelled while getting server information; restored the previous menu.");
        FinishCancellationToMenu();
    }

    /// <summary>
    /// Does not wait for lobby.Join. The pending continuation will find the attempt inactive and
    /// leave the lobby if it succeeded.
    /// </summary>
    private static void CancelSteamLobbyJoin()
    {
        _cancellationInProgress = true;
        CancelButtonController.Hide();

        GameNetworkManager gameNetworkManager = GameNetworkManager.Instance;
        if (gameNetworkManager != null)
        {
            ClearCurrentLobbyIfMatches(gameNetworkManager);
            gameNetworkManager.steamLobbyName = SteamClient.Name;
        }

        ReturnToCapturedMenu();
        Plugin.Log.LogInfo("[CancelJoiningLobby] Cancelled while joining the Steam lobby. A late Steam success will be left without starting the game client.");
        FinishCancellationToMenu();
    }

    /// <summary>
    /// Used when no Steam or network request exists for this attempt, so only the menu needs
    /// restoring.
    /// </summary>
    private static void CancelBeforeSteamLobbyJoin()
    {
        _cancellationInProgress = true;
        CancelButtonController.Hide();
        ReturnToCapturedMenu();
        FinishCancellationToMenu();
    }

    /// <summary>
    /// Resets game state first. If that fails, it returns with the attempt and controls unchanged,
    /// so Cancel can be tried again. If no client is running, the menu is restored at once;
    /// otherwise the client is shut down and OnClientStopped finishes the rollback.
    /// </summary>
    private static void CancelNetworkConnectionBeforeApproval()
    {
        GameNetworkManager gameNetworkManager = GameNetworkManager.Instance;
        NetworkManager networkManager = NetworkManager.Singleton;

        if (gameNetworkManager == null)
        {
            ClearJoinAttempt();
            return;
        }

        if (!ResetGameNetworkManagerState(gameNetworkManager))
        {
            Plugin.Log.LogError("[CancelJoiningLobby] Could not cancel because the pending connection state could not be reset.");
            return;
        }

        _cancellationInProgress = true;
        CancelButtonController.Hide();
        StopTrackingJoinNetwork();
        gameNetworkManager.localClientWaitingForApproval = false;
        gameNetworkManager.LeaveCurrentSteamLobby();
        gameNetworkManager.steamLobbyName = SteamClient.Name;

        if (networkManager == null || !networkManager.IsClient || !networkManager.IsListening)
        {
            ReturnToCapturedMenu();
            Plugin.Log.LogInfo("[CancelJoiningLobby] Cancelled before server approval; restored the previous menu.");
            FinishCancellationToMenu();
            return;
        }

        SubscribeClientStopped(networkManager);
        networkManager.Shutdown(true);
        Plugin.Log.LogInfo("[CancelJoiningLobby] Cancelled before server approval; waiting for Netcode to shut down.");
    }

    /// <summary>
    /// Marks the game as disconnecting and runs its own disconnect cleanup. If that fails, both
    /// flags are undone and Cancel is shown again.
    /// </summary>
    private static void CancelNetworkConnectionAfterApproval()
    {
        GameNetworkManager gameNetworkManager = GameNetworkManager.Instance;
        if (gameNetworkManager == null)
        {
            ClearJoinAttempt();
            return;
        }

        _cancellationInProgress = true;
        _postApprovalCancellation = true;
        CancelButtonController.Hide();
        gameNetworkManager.isDisconnecting = true;

        if (!StartVanillaDisconnectCleanup(gameNetworkManager))
        {
            gameNetworkManager.isDisconnecting = false;
            _cancellationInProgress = false;
            _postApprovalCancellation = false;
            CancelButtonController.Show(_joinMenuManager);
            Plugin.Log.LogError("[CancelJoiningLobby] Could not cancel during the final join step because disconnect cleanup failed.");
            return;
        }

        gameNetworkManager.localClientWaitingForApproval = false;
        StopTrackingJoinNetwork();

        NetworkManager networkManager = NetworkManager.Singleton;
        if (networkManager != null && networkManager.IsClient && networkManager.IsListening)
        {
            // Clears any earlier OnClientStopped subscription and records the manager directly.
            // The ShutdownInternal postfix, not the event, completes this path.
            UnsubscribeClientStopped();
            _networkManagerAwaitingShutdown = networkManager;
            networkManager.Shutdown(true);
            Plugin.Log.LogInfo("[CancelJoiningLobby] Cancelled during the final join step; waiting for Netcode to shut down.");
            return;
        }

        Plugin.Log.LogInfo("[CancelJoiningLobby] Cancelled during the final join step after Netcode had already stopped.");
        CompletePostApprovalCancellation();
    }

    /// <summary>
    /// Advances the join stage once Netcode handles the server's approval of this attempt.
    /// </summary>
    private static void ConnectionApprovedHandlePrefix()
    {
        // Only the attempt's own client, while it is still in NetworkConnecting, advances.
        // JoiningServer then sends Cancel to the post-approval path.
        if (!_joinAttemptTracked
            || _cancellationInProgress
            || _joinNetworkManager == null
            || NetworkManager.Singleton != _joinNetworkManager
            || _joinStage != JoinStage.NetworkConnecting)
        {
            return;
        }

        _joinStage = JoinStage.JoiningServer;
    }

    /// <summary>
    /// Clears ownership only after the exact client observed by late cancellation has stopped.
    /// </summary>
    private static void NetworkManagerShutdownInternalPostfix(NetworkManager __instance)
    {
        if (!_cancellationInProgress
            || !_postApprovalCancellation
            || __instance == null
            || _networkManagerAwaitingShutdown != __instance)
        {
            return;
        }

        // Cleared before completing, so a repeated shutdown of the same manager cannot run
        // completion twice.
        _networkManagerAwaitingShutdown = null;
        CompletePostApprovalCancellation();
    }
}
