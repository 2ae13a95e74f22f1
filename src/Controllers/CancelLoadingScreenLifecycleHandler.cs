/*
 * Lives on the loading-screen object and forwards its enable and disable events to
 * ConnectionCancellationController. Events that arrive before Initialize sets the menu manager are
 * ignored.
 */
using UnityEngine;

namespace CancelJoiningLobby.Controllers;

internal sealed class CancelLoadingScreenLifecycleHandler : MonoBehaviour
{
    private MenuManager? _menuManager;

    internal void Initialize(MenuManager menuManager)
    {
        _menuManager = menuManager;
    }

    private void OnEnable()
    {
        if (_menuManager == null)
        {
            return;
        }

        ConnectionCancellationController.OnLoadingScreenOpened(_menuManager);
    }

    private void OnDisable()
    {
        if (_menuManager == null)
        {
            return;
        }

        ConnectionCancellationController.OnLoadingScreenClosed(_menuManager);
    }
}
