/*
 * Handles mouse and Escape input for the Cancel button. Initialize stores the UI pieces and
 * creates a standalone Escape action, which SetCancellationAvailable enables or disables. Update
 * polls the mouse every frame against the button rectangle, sets the hover colours, and treats a
 * left-button release over the button as a click. Both the click and Escape call
 * ConnectionCancellationController.CancelConnectionAttempt.
 */
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace CancelJoiningLobby.Controllers;

internal sealed class CancelButtonInputHandler : MonoBehaviour
{
    private RectTransform? _buttonRectTransform;
    private Canvas? _loadingScreenCanvas;
    private Image? _buttonBackground;
    private TextMeshProUGUI? _buttonText;
    private Color _normalTextColor;
    private bool _isHighlighted;

    /// <summary>
    /// Created in code rather than taken from an input asset, so this component disposes it in
    /// OnDestroy.
    /// </summary>
    private InputAction? _cancelAction;

    internal void Initialize(
        RectTransform buttonRectTransform,
        Canvas loadingScreenCanvas,
        Image buttonBackground,
        TextMeshProUGUI buttonText,
        Color normalTextColor)
    {
        _buttonRectTransform = buttonRectTransform;
        _loadingScreenCanvas = loadingScreenCanvas;
        _buttonBackground = buttonBackground;
        _buttonText = buttonText;
        _normalTextColor = normalTextColor;

        _cancelAction = new InputAction("Cancel", type: InputActionType.Button, binding: "<Keyboard>/escape");
        _cancelAction.performed += OnCancelPerformed;
        SetHighlighted(false);
    }

    internal void SetCancellationAvailable(bool available)
    {
        if (_cancelAction is null)
        {
            return;
        }

        if (available)
        {
            _cancelAction.Enable();
            return;
        }

        _cancelAction.Disable();
        SetHighlighted(false);
    }

    private void Update()
    {
        if (_buttonRectTransform == null || _loadingScreenCanvas == null || Mouse.current is null)
        {
            SetHighlighted(false);
            return;
        }

        Vector2 cursorPosition = Mouse.current.position.ReadValue();
        // The point test needs a null camera for screen-space overlay canvases and the canvas's
        // world camera otherwise.
        Camera? uiCamera = _loadingScreenCanvas.renderMode == RenderMode.ScreenSpaceOverlay
            ? null
            : _loadingScreenCanvas.worldCamera;
        bool hoveringButton = RectTransformUtility.RectangleContainsScreenPoint(
            _buttonRectTransform,
            cursorPosition,
            uiCamera);

        SetHighlighted(hoveringButton);

        // A click is a left-button release over the button, wherever the press started.
        if (!hoveringButton || !Mouse.current.leftButton.wasReleasedThisFrame)
        {
            return;
        }

        Plugin.Log.LogInfo("[CancelJoiningLobby] Cancel clicked.");
        ConnectionCancellationController.CancelConnectionAttempt();
    }

    private void OnDestroy()
    {
        if (_cancelAction is null)
        {
            return;
        }

        // The action is disabled and unsubscribed before disposal so no callback reaches a
        // destroyed component.
        _cancelAction.Disable();
        _cancelAction.performed -= OnCancelPerformed;
        _cancelAction.Dispose();
        _cancelAction = null;
    }

    private void OnCancelPerformed(InputAction.CallbackContext callbackContext)
    {
        Plugin.Log.LogInfo("[CancelJoiningLobby] Cancel requested with Escape.");
        ConnectionCancellationController.CancelConnectionAttempt();
    }

    private void SetHighlighted(bool highlighted)
    {
        // Returns early when the state is unchanged, so Update does not rewrite the colours every
        // frame.
        if (_buttonBackground == null || _buttonText == null || _isHighlighted == highlighted)
        {
            return;
        }

        _isHighlighted = highlighted;
        // The highlight inverts the colours: the background takes the normal text colour and the
        // text turns black.
        _buttonBackground.color = highlighted ? _normalTextColor : Color.clear;
        _buttonText.color = highlighted ? Color.black : _normalTextColor;
    }
}
