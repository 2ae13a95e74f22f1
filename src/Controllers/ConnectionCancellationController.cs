/*
 * Tracks one client join attempt from the lobby list through Steam lobby entry and the Netcode
 * connection, and lets the player cancel at any of those stages and get the menu back as it was.
 * Initialize must succeed first, because it resolves private game members by reflection.
 * InstallConnectionLifecycleHooks patches Netcode so that connection approval moves the attempt to
 * its last stage, and so that an internal shutdown can finish a late cancellation. Callers report
 * progress through CaptureJoinAttempt, InterceptSteamLobbyJoin, BeginNetworkConnection and the
 * loading-screen callbacks. CancelConnectionAttempt picks one of four rollback routines by stage.
 * All state is static and shared by these entry points, and is reset by ClearJoinAttempt,
 * FinishCancellationToMenu or Cleanup.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using GameNetcodeStuff;
using HarmonyLib;
using Steamworks;
using Steamworks.Data;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace CancelJoiningLobby.Controllers;

internal static class ConnectionCancellationController
{
    /// <summary>
    /// Shorthand flags for the reflection lookups below. Public instance is used for Handle and the
    /// currentLobby property. Non-public instance is used for private game methods, and non-public
    /// static for the static game field and this class's own hook methods.
    /// </summary>
    private const BindingFlags InstancePublic = BindingFlags.Instance | BindingFlags.Public;
    private const BindingFlags InstanceNonPublic = BindingFlags.Instance | BindingFlags.NonPublic;
    private const BindingFlags StaticNonPublic = BindingFlags.Static | BindingFlags.NonPublic;

    /// <summary>
    /// Stages in the order a join passes through them. A join with no captured lobby starts
    /// directly at NetworkConnecting. Each non-None value selects a different cancel routine in
    /// CancelConnectionAttempt, while None means nothing can be cancelled.
    /// </summary>
    private enum JoinStage
    {
        None = 0,
        LobbyRefresh = 1,
        SteamLobbyJoin = 2,
        NetworkConnecting = 3,
        JoiningServer = 4,
    }

    /// <summary>
    /// Resolved once by Initialize and nulled by Cleanup. Every use goes through a null check that
    /// logs and reports failure, so a member that was not found disables only the cancel path that
    /// needs it.
    /// </summary>
    private static MethodInfo? _setInstanceValuesBackToDefaultMethod;
    private static MethodInfo? _startDisconnectMethod;
    private static MethodInfo? _resetGameValuesToDefaultMethod;
    private static MethodInfo? _currentLobbySetterMethod;
    private static FieldInfo? _timeOutLobbyRefreshCoroutineField;

    /// <summary>
    /// The NetworkManager that was the singleton when connecting began.
    /// ConnectionApprovedHandlePrefix advances the stage only while the singleton is still this
    /// same instance.
    /// </summary>
    private static NetworkManager? _joinNetworkManager;
    /// <summary>
    /// The manager whose shutdown finishes a cancellation. Before approval it carries the
    /// OnClientStopped subscription. After approval it is only compared against the instance in the
    /// ShutdownInternal postfix.
    /// </summary>
    private static NetworkManager? _networkManagerAwaitingShutdown;
    private static MenuManager? _joinMenuManager;
    /// <summary>
    /// UI element that was selected when the menu was captured; it is reselected on restore only if
    /// it is still active in the hierarchy.
    /// </summary>
    private static GameObject? _previousMenuSelection;
    /// <summary>
    /// Null for joins that began at network connecting without a lobby, so lobby-id checks never
    /// match them.
    /// </summary>
    private static Lobby? _activeJoinLobby;
    private static JoinStage _joinStage;
    /// <summary>
    /// _nextJoinAttemptId only grows, so an id handed out earlier never matches a later attempt.
    /// _activeJoinAttemptId is 0 when nothing is tracked. Example: the first attempt gets 1 and a
    /// replacement gets 2. A Steam result that arrives carrying 1 is then ignored by
    /// IsActiveJoinAttempt.
    /// </summary>
    private static int _nextJoinAttemptId;
    private static int _activeJoinAttemptId;
    private static bool _joinAttemptTracked;
    /// <summary>
    /// While _cancellationInProgress is set, new captures, stage changes and further cancels are
    /// refused. _postApprovalCancellation marks a rollback that ends with a MainMenu scene reload
    /// rather than an in-place menu restore.
    /// </summary>
    private static bool _cancellationInProgress;
    private static bool _postApprovalCancellation;
    /// <summary>
    /// Stays true from the start of lobby.Join until its task completes, even when the attempt was
    /// cancelled in the meantime. This prevents a second Steam request from starting while one is
    /// outstanding.
    /// </summary>
    private static bool _steamJoinOperationPending;
    /// <summary>
    /// Set only for the duration of ReturnToCapturedMenu's SetLoadingScreen call, and exposed
    /// through ShouldSuppressMenuNotification.
    /// </summary>
    private static bool _suppressMenuNotification;
    /// <summary>
    /// Menu snapshot taken when the join starts and written back on rollback. When
    /// _menuAudioStateCaptured is false no MenuAudio existed at capture, and the volume is left
    /// untouched.
    /// </summary>
    private static bool _originalMenuButtonsActive;
    private static bool _originalServerListActive;
    private static bool _originalLoadingScreenActive;
    private static float _originalMenuAudioVolume;
    private static bool _menuAudioStateCaptured;

    internal static bool ShouldSuppressMenuNotification => _suppressMenuNotification;

    /// <summary>
    /// True only while an attempt is tracked, no rollback is running, and the stage is anything but
    /// None.
    /// </summary>
    internal static bool IsCancellationAvailable =>
        _joinAttemptTracked && !_cancellationInProgress &&
        (_joinStage == JoinStage.LobbyRefresh ||
         _joinStage == JoinStage.SteamLobbyJoin ||
         _joinStage == JoinStage.NetworkConnecting ||
         _joinStage == JoinStage.JoiningServer);

    /// <summary>
    /// Resolves the private game members that the rollback paths invoke. It returns false on the
    /// first member that is missing or on any reflection exception, logging which one failed.
    /// </summary>
    internal static bool Initialize()
    {
        try
        {
            _setInstanceValuesBackToDefaultMethod = typeof(GameNetworkManager)
                .GetMethod("SetInstanceValuesBackToDefault", InstanceNonPublic);
            _startDisconnectMethod = typeof(GameNetworkManager)
                .GetMethod("StartDisconnect", InstanceNonPublic);
            _resetGameValuesToDefaultMethod = typeof(GameNetworkManager)
                .GetMethod("ResetGameValuesToDefault", InstanceNonPublic);
            // GetSetMethod(true) also returns a non-public setter; the null-conditional yields
            // null when the property itself is absent, which the check below reports.
            _currentLobbySetterMethod = typeof(GameNetworkManager)
                .GetProperty("currentLobby", InstancePublic)
                ?.GetSetMethod(true);
            // The field is static, so StopLobbyRefreshTimeout later reads and writes it with a
            // null target.
            _timeOutLobbyRefreshCoroutineField = typeof(LobbySlot)
                .GetField("timeOutLobbyRefreshCoroutine", StaticNonPublic);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("[CancelJoiningLobby] Failed to find the Lethal Company join cleanup methods: " +
                                ex);
            return false;
        }

        if (_setInstanceValuesBackToDefaultMethod is null)
        {
            Plugin.Log.LogError("[CancelJoiningLobby] GameNetworkManager.SetInstanceValuesBackToDefault was not found.");
            return false;
        }

        if (_startDisconnectMethod is null)
        {
            Plugin.Log.LogError("[CancelJoiningLobby] GameNetworkManager.StartDisconnect was not found.");
            return false;
        }

        if (_resetGameValuesToDefaultMethod is null)
        {
            Plugin.Log.LogError("[CancelJoiningLobby] GameNetworkManager.ResetGameValuesToDefault was not found.");
            return false;
        }

        if (_currentLobbySetterMethod is null)
        {
            Plugin.Log.LogError("[CancelJoiningLobby] GameNetworkManager.currentLobby setter was not found.");
            return false;
        }

        if (_timeOutLobbyRefreshCoroutineField is null)
        {
            Plugin.Log.LogError("[CancelJoiningLobby] LobbySlot.timeOutLobbyRefreshCoroutine was not found.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Installs two Harmony patches: a prefix on ConnectionApprovedMessage.Handle and a postfix on
    /// NetworkManager.ShutdownInternal. No patch is applied unless all four methods were found.
    /// </summary>
    internal static bool InstallConnectionLifecycleHooks(Harmony? harmony)
    {
        if (harmony is null)
        {
            Plugin.Log.LogError("[CancelJoiningLobby] Harmony was unavailable; connection hooks were not installed.");
            return false;
        }

        try
        {
            // The message type is looked up by name in the Netcode assembly. Passing false makes a
            // missing type return null instead of throwing.
            var connectionApprovedMessage = typeof(NetworkManager).Assembly.GetType(
                "Unity.Netcode.ConnectionApprovedMessage",
                false);

            if (connectionApprovedMessage is null)
            {
                Plugin.Log.LogError("[CancelJoiningLobby] Unity.Netcode.ConnectionApprovedMessage was not found.");
                return false;
            }

            var handleMethod = connectionApprovedMessage.GetMethod("Handle", InstancePublic);
            var handlePrefix = typeof(ConnectionCancellationController)
                .GetMethod(nameof(ConnectionApprovedHandlePrefix), StaticNonPublic);

            var shutdownInternalMethod = typeof(NetworkManager)
                .GetMethod("ShutdownInternal", InstanceNonPublic);
            var shutdownInternalPostfix = typeof(ConnectionCancellationController)
                .GetMethod(nameof(NetworkManagerShutdownInternalPostfix), StaticNonPublic);

            if (handleMethod is null)
            {
                Plugin.Log.LogError("[CancelJoiningLobby] Unity.Netcode.ConnectionApprovedMessage.Handle was not found.");
                return false;
            }

            if (handlePrefix is null)
            {
                Plugin.Log.LogError("[CancelJoiningLobby] ConnectionCancellationController.ConnectionApprovedHandlePrefix was not found.");
                return false;
            }

            if (shutdownInternalMethod is null)
            {
                Plugin.Log.LogError("[CancelJoiningLobby] Unity.Netcode.NetworkManager.ShutdownInternal was not found.");
                return false;
            }

            if (shutdownInternalPostfix is null)
            {
                Plugin.Log.LogError("[CancelJoiningLobby] ConnectionCancellationController.NetworkManagerShutdownInternalPostfix was not found.");
                return false;
            }

            harmony.Patch(
                handleMethod,
                prefix: new HarmonyMethod(handlePrefix));
            harmony.Patch(
                shutdownInternalMethod,
                postfix: new HarmonyMethod(shutdownInternalPostfix));
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("[CancelJoiningLobby] Failed to install connection hooks: " + ex);
            return false;
        }
    }

    /// <summary>
    /// Starts tracking when a lobby is chosen, and does nothing during a rollback. If
    /// GameNetworkManager or any required menu object is missing, existing tracking is dropped and
    /// the join continues without cancel support. Otherwise a new attempt id is assigned at the
    /// LobbyRefresh stage.
    /// </summary>
    internal static void CaptureJoinAttempt(Lobby lobby)
    {
        if (_cancellationInProgress)
            return;

        GameNetworkManager? gameNetworkManager = GameNetworkManager.Instance;
        MenuManager? menuManager = UnityEngine.Object.FindObjectOfType<MenuManager>();

        if (gameNetworkManager == null || !CanCaptureMenuState(menuManager))
        {
            ClearJoinAttempt();
            return;
        }

        // A replacement join must restore the original MainMenu, not an
        // intermediate loading state from the previous attempt, so that attempt's capture is kept.
        if (_joinAttemptTracked && _joinMenuManager == menuManager)
        {
            // Only the network reference is dropped; the earlier menu snapshot and MenuManager
            // stay as they are.
            StopTrackingJoinNetwork();
        }
        else
        {
            ClearJoinAttempt();
            // The null-forgiving operator holds because CanCaptureMenuState has already rejected a
            // null manager.
            CaptureMenuState(menuManager!);
        }

        _activeJoinLobby = lobby;
        // Pre-increment makes the first id 1, keeping 0 free to mean "no attempt" in
        // ClearTrackedJoinState.
        _activeJoinAttemptId = ++_nextJoinAttemptId;
        _joinAttemptTracked = true;
        _joinStage = JoinStage.LobbyRefresh;
    }

    /// <summary>
    /// Marks the start of the Netcode connection and records the current NetworkManager singleton.
    /// A tracked attempt only advances its stage. Otherwise a fresh attempt is captured with no
    /// lobby, so only the network-stage cancel paths apply to it.
    /// </summary>
    internal static void BeginNetworkConnection()
    {
        if (_cancellationInProgress)
            return;

        if (_joinAttemptTracked)
        {
            _joinStage = JoinStage.NetworkConnecting;
            _joinNetworkManager = NetworkManager.Singleton;
            return;
        }

        MenuManager? menuManager = UnityEngine.Object.FindObjectOfType<MenuManager>();
        // Without the menu objects there is nothing to restore, so no attempt is tracked.
        if (!CanCaptureMenuState(menuManager))
            return;

        CaptureMenuState(menuManager!);
        _activeJoinLobby = null;
        _activeJoinAttemptId = ++_nextJoinAttemptId;
        _joinAttemptTracked = true;
        _joinStage = JoinStage.NetworkConnecting;
        _joinNetworkManager = NetworkManager.Singleton;
    }

    /// <summary>
    /// Acts only for the MenuManager that owns the cancel button, which is enabled exactly when
    /// IsCancellationAvailable is true.
    /// </summary>
    internal static void OnLoadingScreenOpened(MenuManager menuManager)
    {
        if (!CancelButtonController.IsInitializedOwner(menuManager))
            return;

        if (!IsCancellationAvailable)
        {
            CancelButtonController.SetCancellationAvailable(false);
            return;
        }

        CancelButtonController.SetCancellationAvailable(true);
    }

    /// <summary>
    /// Disables the cancel button for the owning MenuManager whenever the loading screen closes.
    /// </summary>
    internal static void OnLoadingScreenClosed(MenuManager menuManager)
    {
        if (!CancelButtonController.IsInitializedOwner(menuManager))
            return;

        CancelButtonController.SetCancellationAvailable(false);

        // The final join step hides the loading screen while Netcode is still
        // waiting for Connection Approval. Cleanup is handled by client-stop
        // or join-complete paths instead of this UI event.
        if (_cancellationInProgress)
            return;

        // Outside a rollback, closing the loading screen ends the attempt by dropping the network
        // reference and every tracked field.
        StopTrackingJoinNetwork();
        ClearTrackedJoinState();
    }

    /// <summary>
    /// Returns true when this class has taken over the Steam join, or rolled it back, so the caller
    /// must not join itself. Returns false to let the normal join run. It takes over only at
    /// LobbyRefresh, and only for the lobby id captured by CaptureJoinAttempt.
    /// </summary>
    internal static bool InterceptSteamLobbyJoin(
        GameNetworkManager gameNetworkManager,
        Lobby lobby)
    {
        if (!_joinAttemptTracked ||
            _cancellationInProgress ||
            _joinStage != JoinStage.LobbyRefresh ||
            !_activeJoinLobby.HasValue ||
            _activeJoinLobby.Value.Id != lobby.Id)
        {
            return false;
        }

        // An earlier Join task has not returned yet. Instead of starting a second request, the
        // attempt is rolled back to the menu and true is returned, so the caller does not join
        // either.
        if (_steamJoinOperationPending)
        {
            Plugin.Log.LogWarning("[CancelJoiningLobby] A previous Steam lobby request is still finishing. Returned to the previous menu without starting another join.");
            _cancellationInProgress = true;
            CancelButtonController.SetCancellationAvailable(false);
            ReturnToCapturedMenu();
            FinishCancellationToMenu();
            return true;
        }

        // A lobby is already set. Tracking is dropped and the caller's own join proceeds without
        // cancel support.
        if (gameNetworkManager.currentLobby.HasValue)
        {
            ClearJoinAttempt();
            return false;
        }

        // currentLobby is set before the asynchronous join, so that CancelSteamLobbyJoin can find
        // it and clear it through ClearCurrentLobbyIfMatches.
        if (!SetCurrentLobby(gameNetworkManager, lobby))
        {
            Plugin.Log.LogError("[CancelJoiningLobby] Could not set the current Steam lobby. Continuing with the normal game join without cancellation support.");
            ClearJoinAttempt();
            return false;
        }

        gameNetworkManager.steamLobbyName = lobby.GetData("name");
        _joinStage = JoinStage.SteamLobbyJoin;
        _steamJoinOperationPending = true;

        // The attempt id is captured now so that JoinSteamLobbyAsync can tell, after its await,
        // whether this attempt was cancelled or replaced. The task is discarded because it handles
        // its own exceptions.
        int joinAttemptId = _activeJoinAttemptId;
        _ = JoinSteamLobbyAsync(gameNetworkManager, lobby, joinAttemptId);
        return true;
    }

    /// <summary>
    /// Entry point for the cancel button. It is ignored when nothing is tracked or a rollback is
    /// already running; the None stage matches no case and does nothing.
    /// </summary>
    internal static void CancelConnectionAttempt()
    {
        if (!_joinAttemptTracked || _cancellationInProgress)
            return;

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
    /// Full teardown: event subscriptions are removed, tracked state and flags are cleared, and the
    /// reflected members are nulled. Initialize has to succeed again before the rollback paths can
    /// work.
    /// </summary>
    internal static void Cleanup()
    {
        UnsubscribeClientStopped();
        CancelButtonController.Cleanup();
        SceneManager.sceneLoaded -= OnMainMenuLoadedAfterCancellation;
        StopTrackingJoinNetwork();
        ClearTrackedJoinState();

        _setInstanceValuesBackToDefaultMethod = null;
        _startDisconnectMethod = null;
        _resetGameValuesToDefaultMethod = null;
        _currentLobbySetterMethod = null;
        _timeOutLobbyRefreshCoroutineField = null;

        _cancellationInProgress = false;
        _postApprovalCancellation = false;
        _steamJoinOperationPending = false;
        _suppressMenuNotification = false;
    }

    /// <summary>
    /// All three objects are required because both the capture and every restore read or set their
    /// active state.
    /// </summary>
    private static bool CanCaptureMenuState(MenuManager? menuManager)
    {
        return menuManager != null &&
               menuManager.menuButtons != null &&
               menuManager.serverListUIContainer != null &&
               menuManager.loadingScreen != null;
    }

    /// <summary>
    /// Records which menu parts were active, the menu audio volume if a MenuAudio exists, and the
    /// current UI selection, if any.
    /// </summary>
    private static void CaptureMenuState(MenuManager menuManager)
    {
        _joinMenuManager = menuManager;
        _originalMenuButtonsActive = menuManager.menuButtons.activeSelf;
        _originalServerListActive = menuManager.serverListUIContainer.activeSelf;
        _originalLoadingScreenActive = menuManager.loadingScreen.activeSelf;

        _menuAudioStateCaptured = menuManager.MenuAudio != null;
        if (_menuAudioStateCaptured)
            _originalMenuAudioVolume = menuManager.MenuAudio.volume;

        _previousMenuSelection = EventSystem.current != null
            ? EventSystem.current.currentSelectedGameObject
            : null;
    }

    /// <summary>
    /// Netcode callback for a shutdown that was started before approval. It unsubscribes first so
    /// it handles only one stop. It then clears any disconnect reason left on GameNetworkManager
    /// before restoring the captured menu.
    /// </summary>
    private static void OnClientStopped(bool wasServer)
    {
        UnsubscribeClientStopped();
        ResetDisconnectReason();
        ReturnToCapturedMenu();

        Plugin.Log.LogInfo("[CancelJoiningLobby] Restored the previous menu after cancellation.");
        FinishCancellationToMenu();
    }

    /// <summary>
    /// Stops the static refresh-timeout coroutine through GameNetworkManager and clears the field.
    /// It returns true also when no coroutine is stored. False, on a missing field or any
    /// exception, makes CancelLobbyRefresh abort.
    /// </summary>
    private static bool StopLobbyRefreshTimeout(GameNetworkManager gameNetworkManager)
    {
        if (_timeOutLobbyRefreshCoroutineField is null)
        {
            Plugin.Log.LogError("[CancelJoiningLobby] LobbySlot.timeOutLobbyRefreshCoroutine is unavailable.");
            return false;
        }

        try
        {
            Coroutine? refreshCoroutine = _timeOutLobbyRefreshCoroutineField.GetValue(null) as Coroutine;
            if (refreshCoroutine is not null)
            {
                gameNetworkManager.StopCoroutine(refreshCoroutine);
                _timeOutLobbyRefreshCoroutineField.SetValue(null, null);
            }

            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("[CancelJoiningLobby] Failed to stop the lobby refresh timeout: " + ex);
            return false;
        }
    }

    /// <summary>
    /// Invokes the resolved setter and returns false, with a log entry, if it is unavailable or
    /// throws.
    /// </summary>
    private static bool SetCurrentLobby(GameNetworkManager gameNetworkManager, Lobby lobby)
    {
        if (_currentLobbySetterMethod is null)
        {
            Plugin.Log.LogError("[CancelJoiningLobby] GameNetworkManager.currentLobby setter is unavailable.");
            return false;
        }

        try
        {
            _currentLobbySetterMethod.Invoke(gameNetworkManager, new object[] { lobby });
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("[CancelJoiningLobby] Failed to set the current Steam lobby: " + ex);
            return false;
        }
    }

    /// <summary>
    /// Clears the current lobby and the list of Steam ids only when the current lobby's id equals
    /// the tracked lobby's id. When either lobby is unset or the ids differ, nothing changes. No
    /// Steam leave call is made here.
    /// </summary>
    private static void ClearCurrentLobbyIfMatches(GameNetworkManager gameNetworkManager)
    {
        if (!_activeJoinLobby.HasValue ||
            !gameNetworkManager.currentLobby.HasValue ||
            gameNetworkManager.currentLobby.Value.Id != _activeJoinLobby.Value.Id)
        {
            return;
        }

        gameNetworkManager.SetCurrentLobbyNull();
        gameNetworkManager.steamIdsInLobby.Clear();
    }

    /// <summary>
    /// Runs the game's private SetInstanceValuesBackToDefault; the cancel path before approval
    /// depends on its success.
    /// </summary>
    private static bool ResetGameNetworkManagerState(GameNetworkManager gameNetworkManager)
    {
        return InvokeGameNetworkManagerMethod(
            _setInstanceValuesBackToDefaultMethod,
            gameNetworkManager,
            "GameNetworkManager.SetInstanceValuesBackToDefault");
    }

    /// <summary>
    /// Runs the game's private StartDisconnect; the cancel path after approval aborts when this
    /// fails.
    /// </summary>
    private static bool StartVanillaDisconnectCleanup(GameNetworkManager gameNetworkManager)
    {
        return InvokeGameNetworkManagerMethod(
            _startDisconnectMethod,
            gameNetworkManager,
            "GameNetworkManager.StartDisconnect");
    }

    /// <summary>
    /// Runs the game's private ResetGameValuesToDefault before MainMenu is reloaded.
    /// </summary>
    private static bool ResetGameValuesToDefault(GameNetworkManager gameNetworkManager)
    {
        return InvokeGameNetworkManagerMethod(
            _resetGameValuesToDefaultMethod,
            gameNetworkManager,
            "GameNetworkManager.ResetGameValuesToDefault");
    }

    /// <summary>
    /// Invokes a parameterless private method and returns false on any failure. Exceptions thrown
    /// inside the target arrive wrapped in TargetInvocationException and are unwrapped, so the log
    /// shows the real cause.
    /// </summary>
    private static bool InvokeGameNetworkManagerMethod(
        MethodInfo? gameNetworkManagerMethod,
        GameNetworkManager gameNetworkManager,
        string memberName)
    {
        if (gameNetworkManagerMethod is null)
        {
            Plugin.Log.LogError("[CancelJoiningLobby] " + memberName + " is unavailable.");
            return false;
        }

        try
        {
            _ = gameNetworkManagerMethod.Invoke(gameNetworkManager, null);
            return true;
        }
        catch (TargetInvocationException tie)
        {
            var inner = tie.InnerException ?? tie;
            Plugin.Log.LogError("[CancelJoiningLobby] " + memberName + " failed: " + inner);
            return false;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("[CancelJoiningLobby] " + memberName + " failed: " + ex);
            return false;
        }
    }

    /// <summary>
    /// Removes any earlier subscription first, so that at most one manager carries the
    /// OnClientStopped handler.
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
            return;

        _networkManagerAwaitingShutdown.OnClientStopped -= OnClientStopped;
        _networkManagerAwaitingShutdown = null;
    }

    /// <summary>
    /// Clears only the join reference; a pending shutdown target in _networkManagerAwaitingShutdown
    /// is unaffected.
    /// </summary>
    private static void StopTrackingJoinNetwork()
    {
        _joinNetworkManager = null;
    }

    /// <summary>
    /// True only for the tracked, uncancelled attempt with this id and lobby. Example: attempt 3 is
    /// cancelled, tracking resets the active id to 0, and the Steam result carrying 3 now gets
    /// false.
    /// </summary>
    private static bool IsActiveJoinAttempt(
        int joinAttemptId,
        Lobby lobby)
    {
        return _joinAttemptTracked &&
               !_cancellationInProgress &&
               _activeJoinAttemptId == joinAttemptId &&
               _activeJoinLobby.HasValue &&
               _activeJoinLobby.Value.Id == lobby.Id;
    }

    /// <summary>
    /// Finds the SteamLobbyManager among the loaded objects and reloads its list, logging instead
    /// when there is none.
    /// </summary>
    private static void RefreshServerList()
    {
        SteamLobbyManager? steamLobbyManager = UnityEngine.Object.FindObjectOfType<SteamLobbyManager>();
        if (steamLobbyManager == null)
        {
            Plugin.Log.LogError("[CancelJoiningLobby] Could not find the server list to refresh it after cancellation.");
            return;
        }

        steamLobbyManager.LoadServerList();
        Plugin.Log.LogInfo("[CancelJoiningLobby] Refreshed the server list after cancellation.");
    }

    /// <summary>
    /// sceneLoaded handler registered by CompletePostApprovalCancellation. It ignores every scene
    /// other than MainMenu and stays subscribed until that scene loads. It applies the snapshot to
    /// the freshly found MenuManager rather than the captured one, and then ends the rollback.
    /// </summary>
    private static void OnMainMenuLoadedAfterCancellation(Scene scene, LoadSceneMode mode)
    {
        if (!string.Equals(scene.name, "MainMenu", StringComparison.Ordinal))
            return;

        MenuManager? menuManager = UnityEngine.Object.FindObjectOfType<MenuManager>();
        if (menuManager != null)
        {
            RestoreMainMenuState(menuManager);

            // Create the refresh request only after the original MenuManager
            // controls are visible. This keeps the server list path identical
            // to the normal flow while still preserving cancellation rollback.
            if (_originalServerListActive)
                RefreshServerList();
        }
        else
        {
            Plugin.Log.LogError("[CancelJoiningLobby] MainMenu loaded without a MenuManager; the previous menu state could not be restored.");
        }

        // Tracking and both cancellation flags are cleared whether or not the menu could be
        // restored, and the handler removes itself so it runs once per reload.
        ClearJoinAttempt();
        _cancellationInProgress = false;
        _postApprovalCancellation = false;
        SceneManager.sceneLoaded -= OnMainMenuLoadedAfterCancellation;
        Plugin.Log.LogInfo("[CancelJoiningLobby] Cancelled after server approval; restored the previous MainMenu state.");
    }

    /// <summary>
    /// Ends an in-place rollback by clearing the attempt and then allowing new captures and cancels
    /// again.
    /// </summary>
    private static void FinishCancellationToMenu()
    {
        ClearJoinAttempt();
        _cancellationInProgress = false;
    }

    /// <summary>
    /// Restores the captured menu in place. The game's SetLoadingScreen call runs with
    /// notifications suppressed, and the flag is reset in finally even if the call throws. The
    /// snapshot is applied afterwards so that it overrides whatever SetLoadingScreen activated. The
    /// server list is refreshed only if it was open.
    /// </summary>
    private static void ReturnToCapturedMenu()
    {
        MenuManager? menuManager = _joinMenuManager;
        if (menuManager == null)
        {
            Plugin.Log.LogError("[CancelJoiningLobby] Saved menu state was unavailable after cancellation; could not restore the previous menu.");
            return;
        }

        _suppressMenuNotification = true;
        try
        {
            // This is the game's own menu transition. It restores the loading
            // UI and server-list container while the previously captured
            // controls are still valid.
            menuManager.SetLoadingScreen(false, RoomEnter.Error, "");
        }
        finally
        {
            _suppressMenuNotification = false;
        }

        RestoreJoinMenuState(menuManager);
        if (_originalServerListActive)
            RefreshServerList();
    }

    /// <summary>
    /// Every object is null-checked because the menu may have changed since capture. The earlier
    /// selection is reapplied only while it is active in the hierarchy.
    /// </summary>
    private static void RestoreJoinMenuState(MenuManager menuManager)
    {
        if (menuManager.loadingScreen != null)
            menuManager.loadingScreen.SetActive(_originalLoadingScreenActive);

        if (menuManager.menuButtons != null)
            menuManager.menuButtons.SetActive(_originalMenuButtonsActive);

        if (menuManager.serverListUIContainer != null)
            menuManager.serverListUIContainer.SetActive(_originalServerListActive);

        if (_menuAudioStateCaptured && menuManager.MenuAudio != null)
            menuManager.MenuAudio.volume = _originalMenuAudioVolume;

        if (EventSystem.current != null &&
            _previousMenuSelection != null &&
            _previousMenuSelection.activeInHierarchy)
        {
            EventSystem.current.SetSelectedGameObject(_previousMenuSelection);
        }
    }

    /// <summary>
    /// Applies the same snapshot to the MenuManager of a reloaded MainMenu, without restoring the
    /// UI selection.
    /// </summary>
    private static void RestoreMainMenuState(MenuManager menuManager)
    {
        if (menuManager.menuButtons != null)
            menuManager.menuButtons.SetActive(_originalMenuButtonsActive);

        if (menuManager.serverListUIContainer != null)
            menuManager.serverListUIContainer.SetActive(_originalServerListActive);

        if (menuManager.loadingScreen != null)
            menuManager.loadingScreen.SetActive(_originalLoadingScreenActive);

        if (_menuAudioStateCaptured && menuManager.MenuAudio != null)
            menuManager.MenuAudio.volume = _originalMenuAudioVolume;
    }

    /// <summary>
    /// Disables the cancel button and forgets the attempt, but leaves _cancellationInProgress and
    /// _postApprovalCancellation for the caller to reset.
    /// </summary>
    private static void ClearJoinAttempt()
    {
        CancelButtonController.SetCancellationAvailable(false);
        StopTrackingJoinNetwork();
        ClearTrackedJoinState();
    }

    /// <summary>
    /// The id counter and the active flags are not reset; the flags are overwritten by the next
    /// CaptureMenuState.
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
    /// Zeroes the disconnect reason code and empties its message; it does nothing when no
    /// GameNetworkManager exists.
    /// </summary>
    private static void ResetDisconnectReason()
    {
        GameNetworkManager? gameNetworkManager = GameNetworkManager.Instance;
        if (gameNetworkManager == null)
            return;

        gameNetworkManager.disconnectReason = 0;
        gameNetworkManager.disconnectionReasonMessage = string.Empty;
    }

    /// <summary>
    /// Returns false only while a rollback after approval is shutting the client down, so the
    /// round's enable setup is skipped.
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
    /// Returning false skips the local player's setup while a cancellation after server approval
    /// is shutting the client down, so a cancelled join does not finish spawning the local player.
    /// </summary>
    internal static bool ShouldRunLocalPlayerSetup(PlayerControllerB playerController)
    {
        if (!_cancellationInProgress || !_postApprovalCancellation)
        {
            return true;
        }

        Plugin.Log.LogInfo("[CancelJoiningLobby] Skipped local player setup while cancellation was shutting the client down.");
        return false;
    }

    /// <summary>
    /// Intervenes only at JoiningServer, on a pure client, when the id being assigned is the local
    /// client's own. During a rollback it blocks the assignment. Otherwise tracking ends, so Cancel
    /// is no longer offered, and the assignment proceeds. Every other case returns true unchanged.
    /// </summary>
    internal static bool ShouldRunLocalPlayerAssignment(StartOfRound startOfRound, ulong clientId)
    {
        if (!_joinAttemptTracked ||
            _joinStage != JoinStage.JoiningServer ||
            startOfRound == null)
        {
            return true;
        }

        NetworkManager? networkManager = NetworkManager.Singleton;
        if (networkManager == null ||
            startOfRound.IsServer ||
            startOfRound.IsHost ||
            clientId != networkManager.LocalClientId)
        {
            return true;
        }

        if (_cancellationInProgress)
        {
            Plugin.Log.LogInfo("[CancelJoiningLobby] Skipped local player assignment because cancellation was already in progress.");
            return false;
        }

        Plugin.Log.LogInfo("[CancelJoiningLobby] Local player assignment started; Cancel is now disabled.");
        ClearJoinAttempt();
        return true;
    }

    /// <summary>
    /// Awaits the Steam join for one attempt. The finally block clears the pending flag whatever
    /// the outcome. After the await the attempt is checked again. A stale attempt only leaves a
    /// lobby that was joined successfully. On success the game client is started toward the lobby
    /// owner; otherwise the lobby is left and an error loading screen is shown.
    /// </summary>
    private static async Task JoinSteamLobbyAsync(
        GameNetworkManager gameNetworkManager,
        Lobby lobby,
        int joinAttemptId)
    {
        RoomEnter entered;
        try
        {
            entered = await lobby.Join();
        }
        catch (Exception ex)
        {
            _steamJoinOperationPending = false;
            Plugin.Log.LogError("[CancelJoiningLobby] Steam lobby request failed: " + ex);

            // Game state is touched only for the active attempt; a failure of a cancelled or
            // replaced attempt is just logged.
            if (IsActiveJoinAttempt(joinAttemptId, lobby))
            {
                gameNetworkManager.LeaveCurrentSteamLobby();
                gameNetworkManager.steamLobbyName = SteamClient.Name;

                MenuManager? menuManager = UnityEngine.Object.FindObjectOfType<MenuManager>();
                if (menuManager != null)
                    menuManager.SetLoadingScreen(false, RoomEnter.Error, "The host has not loaded or has already landed their ship.");
                else
                    ClearJoinAttempt();
            }

            return;
        }
        finally
        {
            _steamJoinOperationPending = false;
        }

        // The attempt was cancelled or replaced during the await, so neither the game client nor
        // the menu is touched.
        if (!IsActiveJoinAttempt(joinAttemptId, lobby))
        {
            if (entered == RoomEnter.Success)
            {
                // The user finished while the Steam request was running. Do not
                // start the normal game client or mutate the restored menu;
                // just leave the lobby Steam joined as part of this request.
                try
                {
                    lobby.Leave();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("[CancelJoiningLobby] Failed to leave a Steam lobby that finished after cancellation: " + ex);
                }
            }

            return;
        }

        // Unity's equality check also catches a GameNetworkManager that was destroyed during the
        // await.
        if (gameNetworkManager == null)
        {
            ClearJoinAttempt();
            return;
        }

        if (entered == RoomEnter.Success)
        {
            // The attempt stays tracked at SteamLobbyJoin; BeginNetworkConnection moves it
            // forward.
            gameNetworkManager.StartClient(lobby.Owner.Id);
            return;
        }

        // Any other Steam result counts as a failed join: the lobby is left and the lobby name
        // falls back to the local Steam name.
        gameNetworkManager.LeaveCurrentSteamLobby();
        gameNetworkManager.steamLobbyName = SteamClient.Name;

        MenuManager? failedMenuManager = UnityEngine.Object.FindObjectOfType<MenuManager>();
        if (failedMenuManager != null)
            failedMenuManager.SetLoadingScreen(false, RoomEnter.Error, "The host has not loaded or has already landed their ship.");
        else
            ClearJoinAttempt();
    }

    /// <summary>
    /// Sets the cancelling flag first so a repeated click is refused. If the refresh timeout cannot
    /// be stopped, the flag and the button are restored and the join keeps running. Otherwise the
    /// lobby-data wait is ended and LobbySlot.OnLobbyDataRefresh is unsubscribed, so late lobby
    /// data cannot continue the join.
    /// </summary>
    private static void CancelLobbyRefresh()
    {
        _cancellationInProgress = true;
        CancelButtonController.SetCancellationAvailable(false);

        GameNetworkManager? gameNetworkManager = GameNetworkManager.Instance;
        if (gameNetworkManager == null || !StopLobbyRefreshTimeout(gameNetworkManager))
        {
            _cancellationInProgress = false;
            CancelButtonController.SetCancellationAvailable(true);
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
    /// Does not wait for the Steam task. The menu is restored at once, and JoinSteamLobbyAsync
    /// later finds the attempt inactive.
    /// </summary>
    private static void CancelSteamLobbyJoin()
    {
        _cancellationInProgress = true;
        CancelButtonController.SetCancellationAvailable(false);

        GameNetworkManager? gameNetworkManager = GameNetworkManager.Instance;
        if (gameNetworkManager != null)
        {
            // Do not call LeaveCurrentSteamLobby here. It calls an instance
            // method on a possibly null Lobby when the request has not yet
            // assigned currentLobby. Leave only the lobby this attempt owns.
            ClearCurrentLobbyIfMatches(gameNetworkManager);
            gameNetworkManager.steamLobbyName = SteamClient.Name;
        }

        ReturnToCapturedMenu();
        Plugin.Log.LogInfo("[CancelJoiningLobby] Cancelled while joining the Steam lobby. A late Steam success will be left without starting the game client.");
        FinishCancellationToMenu();
    }

    /// <summary>
    /// The join state is reset before anything else. If that fails, the method returns without
    /// setting the cancelling flag, so the attempt stays tracked and Cancel stays available. After
    /// the reset, the Steam lobby is left.
    /// </summary>
    private static void CancelNetworkConnectionBeforeApproval()
    {
        GameNetworkManager? gameNetworkManager = GameNetworkManager.Instance;
        NetworkManager? networkManager = NetworkManager.Singleton;

        if (gameNetworkManager == null)
        {
            ClearJoinAttempt();
            return;
        }

        // This resets GameNetworkManager's public/private join flags exactly
        // like the game's own disconnect path. It intentionally does not call
        // RemoveGameNetworkManagerFromGameObject() or anything that would mark
        // a normally launched game session as disconnected.
        if (!ResetGameNetworkManagerState(gameNetworkManager))
        {
            Plugin.Log.LogError("[CancelJoiningLobby] Could not cancel because the pending connection state could not be reset.");
            return;
        }

        _cancellationInProgress = true;
        CancelButtonController.SetCancellationAvailable(false);
        gameNetworkManager.localClientWaitingForApproval = false;
        gameNetworkManager.LeaveCurrentSteamLobby();
        gameNetworkManager.steamLobbyName = SteamClient.Name;
        StopTrackingJoinNetwork();

        // If Netcode is not running as a listening client, there is nothing to shut down and the
        // menu is restored immediately.
        if (networkManager == null || !networkManager.IsClient || !networkManager.IsListening)
        {
            ReturnToCapturedMenu();
            Plugin.Log.LogInfo("[CancelJoiningLobby] Cancelled before server approval; restored the previous menu.");
            FinishCancellationToMenu();
            return;
        }

        // Otherwise OnClientStopped finishes the rollback. The shutdown postfix ignores this
        // shutdown because _postApprovalCancellation is false.
        SubscribeClientStopped(networkManager);
        networkManager.Shutdown(true);
        Plugin.Log.LogInfo("[CancelJoiningLobby] Cancelled before server approval; waiting for Netcode to shut down.");
    }

    /// <summary>
    /// Sets isDisconnecting and the cancellation flags before running the game's StartDisconnect;
    /// if that fails, all of them are undone and the button is enabled again. A running client is
    /// shut down and only recorded, not subscribed, so the ShutdownInternal postfix completes the
    /// rollback. Otherwise completion happens immediately.
    /// </summary>
    private static void CancelNetworkConnectionAfterApproval()
    {
        GameNetworkManager? gameNetworkManager = GameNetworkManager.Instance;
        if (gameNetworkManager == null)
        {
            ClearJoinAttempt();
            return;
        }

        _cancellationInProgress = true;
        _postApprovalCancellation = true;
        CancelButtonController.SetCancellationAvailable(false);
        gameNetworkManager.isDisconnecting = true;

        if (!StartVanillaDisconnectCleanup(gameNetworkManager))
        {
            gameNetworkManager.isDisconnecting = false;
            _cancellationInProgress = false;
            _postApprovalCancellation = false;
            CancelButtonController.SetCancellationAvailable(true);
            Plugin.Log.LogError("[CancelJoiningLobby] Could not cancel during the final join step because disconnect cleanup failed.");
            return;
        }

        gameNetworkManager.localClientWaitingForApproval = false;
        StopTrackingJoinNetwork();

        NetworkManager? networkManager = NetworkManager.Singleton;
        if (networkManager != null && networkManager.IsClient && networkManager.IsListening)
        {
            UnsubscribeClientStopped();
            _networkManagerAwaitingShutdown = networkManager;
            networkManager.Shutdown(true);
            Plugin.Log.LogInfo("[CancelJoiningLobby] Cancelled during the final join step; waiting for Netcode to shut down.");
        }
        else
        {
            Plugin.Log.LogInfo("[CancelJoiningLobby] Cancelled during the final join step after Netcode had already stopped.");
            CompletePostApprovalCancellation();
        }
    }

    /// <summary>
    /// Resets game values, clears the disconnect reason, and reloads MainMenu, where
    /// OnMainMenuLoadedAfterCancellation finishes. On any failure the attempt and both flags are
    /// cleared and no scene load happens. Removing the handler before adding it keeps it registered
    /// once.
    /// </summary>
    private static void CompletePostApprovalCancellation()
    {
        if (!_postApprovalCancellation)
            return;

        GameNetworkManager? gameNetworkManager = GameNetworkManager.Instance;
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
        CancelButtonController.SetCancellationAvailable(false);
        StopTrackingJoinNetwork();
        SceneManager.sceneLoaded -= OnMainMenuLoadedAfterCancellation;
        SceneManager.sceneLoaded += OnMainMenuLoadedAfterCancellation;
        SceneManager.LoadScene("MainMenu");
    }

    /// <summary>
    /// Runs before Netcode handles a connection approval message and never skips it. It moves the
    /// attempt to JoiningServer only when the tracked manager is still the singleton and the stage
    /// is NetworkConnecting.
    /// </summary>
    private static void ConnectionApprovedHandlePrefix()
    {
        if (!_joinAttemptTracked ||
            _cancellationInProgress ||
            _joinNetworkManager == null ||
            NetworkManager.Singleton != _joinNetworkManager ||
            _joinStage != JoinStage.NetworkConnecting)
        {
            return;
        }

        _joinStage = JoinStage.JoiningServer;
    }

    /// <summary>
    /// Runs after every ShutdownInternal call, but acts only during a rollback after approval and
    /// for the recorded manager. That manager is cleared before completing, so a repeated shutdown
    /// of the same instance does not complete the rollback a second time.
    /// </summary>
    private static void NetworkManagerShutdownInternalPostfix(NetworkManager __instance)
    {
        if (!_cancellationInProgress ||
            !_postApprovalCancellation ||
            __instance == null ||
            _networkManagerAwaitingShutdown != __instance)
        {
            return;
        }

        _networkManagerAwaitingShutdown = null;
        CompletePostApprovalCancellation();
    }
}
