/*
 * Each frame, while a cancellation is available, watches for an Escape press and asks
 * ConnectionCancellationController to cancel the connection attempt.
 */
using CancelJoiningLobby.Controllers;
using UnityEngine;
using UnityEngine.InputSystem;

namespace CancelJoiningLobby.Controllers
{
    internal sealed class CancellationInputController : MonoBehaviour
    {
        private void Update()
        {
            if (!ConnectionCancellationController.IsCancellationAvailable)
            {
                return;
            }

            var keyboard = Keyboard.current;
            // Keyboard.current is null when no keyboard is present, and wasPressedThisFrame is
            // true for a single frame, so holding Escape does not repeat the cancel.
            if (keyboard == null || !keyboard.escapeKey.wasPressedThisFrame)
            {
                return;
            }

            Plugin.Log.LogInfo("[CancelJoiningLobby] Cancel requested with Escape.");
            ConnectionCancellationController.CancelConnectionAttempt();
        }
    }
}
