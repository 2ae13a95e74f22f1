/*
 * Serves as the BepInEx entry point. Awake stores the logger, initializes the cancellation
 * controller, applies every Harmony patch in the assembly, and then installs the controller's
 * extra lifecycle hooks. If those hooks cannot be installed, all patches from this Harmony
 * instance are removed and the controller is cleaned up. OnApplicationQuit undoes the same setup.
 */
using BepInEx;
using BepInEx.Logging;
using CancelJoiningLobby.Controllers;
using CancelJoiningLobby.Patches;
using HarmonyLib;

namespace CancelJoiningLobby;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "SelroDex.CancelJoiningLobby";
    public const string PluginName = "Cancel Joining Lobby";
    public const string PluginVersion = "1.0.5";

    private Harmony? _harmony;

    internal static ManualLogSource? Log { get; private set; }

    private void Awake()
    {
        // Log is set first because the controller and patches write through Plugin.Log.
        Log = Logger;

        // If initialization fails, nothing is patched.
        if (!ConnectionCancellationController.Initialize())
        {
            return;
        }

        _harmony = new Harmony(PluginGuid);
        _harmony.PatchAll();

        if (!ConnectionCancellationController.InstallConnectionLifecycleHooks(_harmony))
        {
            _harmony.UnpatchSelf();
            _harmony = null;
            ConnectionCancellationController.Cleanup();
            return;
        }

        Log.LogInfo($"[CancelJoiningLobby] Loaded v{PluginVersion}");
    }

    private void OnApplicationQuit()
    {
        ConnectionCancellationController.Cleanup();
        _harmony?.UnpatchSelf();
        _harmony = null;
        Log = null;
    }
}
