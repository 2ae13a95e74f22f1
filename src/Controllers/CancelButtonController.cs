/*
 * Builds and manages a text-only Cancel button on the menu's loading screen. EnsureInitialized
 * creates the button as a child of the loading screen, copies the loading text's font and colour,
 * measures the line spacing, and attaches an input handler to the button and a lifecycle component
 * to the loading screen. All of these references are cached in static fields tied to one
 * loading-screen object. SetCancellationAvailable shows or hides the button, placing it one line
 * below the loading text before showing it. Cleanup destroys what was created and resets the
 * cache, so a later EnsureInitialized builds everything again.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CancelJoiningLobby.Controllers;

internal static class CancelButtonController
{
    private const string ButtonObjectName = "CancelJoiningLobby.CancelButton";
    private const string ButtonText = "[ Cancel ]";

    private static GameObject? _cancelButtonObject;
    private static RectTransform? _buttonRectTransform;
    private static TextMeshProUGUI? _cancelText;
    private static Image? _hoverImage;
    private static CancelButtonInputHandler? _inputHandler;
    private static CancelLoadingScreenLifecycleHandler? _lifecycleHandler;
    private static float _verticalGap;

    /// <summary>
    /// The loading-screen object the cached button was built for; a different loading-screen object
    /// makes EnsureInitialized rebuild.
    /// </summary>
    private static GameObject? _initializedOwner;
    private static MenuManager? _initializedMenuManager;
    /// <summary>
    /// Limits the success message to one log line between Cleanup calls, even if the button is
    /// rebuilt several times.
    /// </summary>
    private static bool _hookSuccessLogged;

    internal static bool EnsureInitialized(MenuManager? menuManager)
    {
        if (menuManager == null ||
            menuManager.loadingScreen == null ||
            menuManager.loadingText == null)
        {
            Plugin.Log.LogError("[CancelJoiningLobby] Loading screen UI was unavailable; Cancel could not be initialized.");
            return false;
        }

        // Fast path: the cache is reused only when it was built for this same loading screen and
        // every cached Unity object still exists. Unity's == treats destroyed objects as null, so
        // a destroyed button or component fails this check.
        if (_initializedOwner == menuManager.loadingScreen &&
            _cancelButtonObject != null &&
            _buttonRectTransform != null &&
            _cancelText != null &&
            _hoverImage != null &&
            _inputHandler != null &&
            _lifecycleHandler != null)
        {
            return true;
        }

        // Hides the stale button while its references still exist, because
        // SetCancellationAvailable only works through the cached fields that ClearCachedReferences
        // is about to clear.
        SetCancellationAvailable(false);
        ClearCachedReferences();

        RectTransform? loadingScreenRectTransform = menuManager.loadingScreen.GetComponent<RectTransform>();
        Canvas? loadingScreenCanvas = menuManager.loadingScreen.GetComponentInParent<Canvas>();
        RectTransform? loadingTextRectTransform = menuManager.loadingText.rectTransform;

        if (loadingScreenRectTransform == null || loadingScreenCanvas == null || loadingTextRectTransform == null)
        {
            Plugin.Log.LogError("[CancelJoiningLobby] Loading screen layout was unavailable; Cancel could not be initialized.");
            return false;
        }

        // The Image is a transparent background that later serves as the hover highlight. The
        // input handler is a component of the button, so it lives and dies with the button.
        GameObject buttonObject = new(
            ButtonObjectName,
            typeof(RectTransform),
            typeof(CanvasRenderer),
            typeof(Image),
            typeof(CancelButtonInputHandler));
        buttonObject.transform.SetParent(loadingScreenRectTransform, false);

        RectTransform buttonRectTransform = buttonObject.GetComponent<RectTransform>();

        // With the pivot at the top middle, any position assigned later marks the button's
        // top-centre point. PositionForActivation sets that position in world space.
        buttonRectTransform.anchorMin = new Vector2(0.5f, 0.5f);
        buttonRectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        buttonRectTransform.pivot = new Vector2(0.5f, 1f);

        Image buttonBackground = buttonObject.GetComponent<Image>();
        buttonBackground.color = Color.clear;
        // Both graphics have raycastTarget off because the handler detects hover and clicks with
        // its own rectangle test, not through the event system.
        buttonBackground.raycastTarget = false;

        GameObject textObject = new(
            $"{ButtonObjectName}.Text",
            typeof(RectTransform),
            typeof(CanvasRenderer),
            typeof(TextMeshProUGUI));
        textObject.transform.SetParent(buttonObject.transform, false);

        TextMeshProUGUI loadingText = menuManager.loadingText;
        TextMeshProUGUI cancelText = textObject.GetComponent<TextMeshProUGUI>();

        cancelText.text = ButtonText;
        cancelText.font = loadingText.font;
        cancelText.fontSharedMaterial = loadingText.fontSharedMaterial;
        cancelText.fontSize = loadingText.fontSize;
        cancelText.fontStyle = loadingText.fontStyle;
        cancelText.color = loadingText.color;
        cancelText.alignment = TextAlignmentOptions.Center;
        cancelText.enableWordWrapping = false;
        cancelText.raycastTarget = false;

        // ForceMeshUpdate makes preferredWidth and preferredHeight reflect the new text and font
        // now instead of at the next canvas rebuild.
        cancelText.ForceMeshUpdate();
        float singleLineWidth = cancelText.preferredWidth;
        float singleLineHeight = cancelText.preferredHeight;

        // Measuring two lines and subtracting one line gives the line advance including spacing.
        // For example, a one-line height of 30 and a two-line height of 66 give a gap of 36.
        cancelText.text = $"{ButtonText}\n{ButtonText}";
        cancelText.ForceMeshUpdate();
        float verticalGap = cancelText.preferredHeight - singleLineHeight;
        cancelText.text = ButtonText;
        cancelText.ForceMeshUpdate();

        // The button box is exactly one line of text in size, and this is the area the handler's
        // hover test covers.
        buttonRectTransform.sizeDelta = new Vector2(singleLineWidth, singleLineHeight);

        RectTransform cancelRectTransform = textObject.GetComponent<RectTransform>();
        // The text stretches over the whole button with zero offsets.
        cancelRectTransform.anchorMin = Vector2.zero;
        cancelRectTransform.anchorMax = Vector2.one;
        cancelRectTransform.offsetMin = Vector2.zero;
        cancelRectTransform.offsetMax = Vector2.zero;

        CancelButtonInputHandler inputHandler = buttonObject.GetComponent<CancelButtonInputHandler>();
        inputHandler.Initialize(
            buttonRectTransform,
            loadingScreenCanvas,
            buttonBackground,
            cancelText,
            loadingText.color);

        // The button starts hidden, and only SetCancellationAvailable(true) shows it.
        buttonObject.SetActive(false);

        _cancelButtonObject = buttonObject;
        _buttonRectTransform = buttonRectTransform;
        _cancelText = cancelText;
        _hoverImage = buttonBackground;
        _inputHandler = inputHandler;
        _verticalGap = verticalGap;
        _initializedOwner = menuManager.loadingScreen;
        _initializedMenuManager = menuManager;

        // An existing lifecycle component is reused, so rebuilding on the same loading screen does
        // not add several components that would each forward open and close events.
        CancelLoadingScreenLifecycleHandler lifecycleHandler =
            menuManager.loadingScreen.GetComponent<CancelLoadingScreenLifecycleHandler>();
        if (lifecycleHandler == null)
        {
            lifecycleHandler = menuManager.loadingScreen.AddComponent<CancelLoadingScreenLifecycleHandler>();
        }

        _lifecycleHandler = lifecycleHandler;
        // AddComponent on an active object runs OnEnable at once, before this call, while its menu
        // manager is still null. That first OnEnable therefore forwards nothing, and only later
        // enables are reported.
        _lifecycleHandler.Initialize(menuManager);

        if (!_hookSuccessLogged)
        {
            _hookSuccessLogged = true;
            Plugin.Log.LogInfo("[CancelJoiningLobby] Hook succeeded: attached Cancel to the v81 loading screen.");
        }

        return true;
    }

    /// <summary>
    /// Checks only that the cache was built for this menu's loading screen, not that the other
    /// cached objects still exist.
    /// </summary>
    internal static bool IsInitializedOwner(MenuManager? menuManager)
    {
        return menuManager != null &&
               menuManager.loadingScreen != null &&
               _initializedOwner == menuManager.loadingScreen;
    }

    /// <summary>
    /// Does nothing until EnsureInitialized has succeeded.
    /// </summary>
    internal static void SetCancellationAvailable(bool available)
    {
        if (_cancelButtonObject == null || _inputHandler == null)
        {
            return;
        }

        if (available)
        {
            // If the button cannot be placed, for example because the loading screen is inactive,
            // it stays hidden and Escape stays disabled. A request to make cancelling available
            // can therefore end with it unavailable.
            if (!PositionForActivation())
            {
                _inputHandler.SetCancellationAvailable(false);
                _cancelButtonObject.SetActive(false);
                return;
            }

            // When showing, the object is activated before input is enabled. When hiding, input is
            // disabled before the object is deactivated.
            _cancelButtonObject.SetActive(true);
            _inputHandler.SetCancellationAvailable(true);
        }
        else
        {
            _inputHandler.SetCancellationAvailable(false);
            _cancelButtonObject.SetActive(false);
        }
    }

    /// <summary>
    /// Hides the button, destroys the lifecycle component and the button object (its text child and
    /// input handler go with it), then resets all static state including the log flag.
    /// </summary>
    internal static void Cleanup()
    {
        SetCancellationAvailable(false);

        if (_lifecycleHandler != null)
        {
            UnityEngine.Object.Destroy(_lifecycleHandler);
        }

        if (_cancelButtonObject != null)
        {
            UnityEngine.Object.Destroy(_cancelButtonObject);
        }

        ClearCachedReferences();
        _hookSuccessLogged = false;
    }

    /// <summary>
    /// Returns false without moving anything when the owner is gone or inactive, or when the
    /// loading text is missing.
    /// </summary>
    private static bool PositionForActivation()
    {
        if (_initializedOwner == null ||
            !_initializedOwner.activeInHierarchy ||
            _initializedMenuManager == null ||
            _initializedMenuManager.loadingText == null ||
            _buttonRectTransform == null)
        {
            return false;
        }

        RectTransform? loadingTextRectTransform = _initializedMenuManager.loadingText.rectTransform;
        if (loadingTextRectTransform == null)
        {
            return false;
        }

        // The position is computed in the loading text's local space: rect.yMin is its bottom
        // edge, and subtracting the gap moves down one line. For example, yMin -20 with a gap of
        // 36 gives -56, centred on the text's x. TransformPoint then turns this into a world
        // position, which works even though the button and the text have different parents.
        float targetCenterY = loadingTextRectTransform.rect.yMin - _verticalGap;
        Vector3 targetWorldPosition = loadingTextRectTransform.TransformPoint(
            new Vector3(
                loadingTextRectTransform.rect.center.x,
                targetCenterY,
                0f));

        // Because the pivot is top-centre, this point becomes the middle of the button's top edge.
        _buttonRectTransform.position = targetWorldPosition;
        return true;
    }

    /// <summary>
    /// Also clears the owner, so the next EnsureInitialized takes the rebuild path.
    /// </summary>
    private static void ClearCachedReferences()
    {
        _cancelButtonObject = null;
        _buttonRectTransform = null;
        _cancelText = null;
        _hoverImage = null;
        _inputHandler = null;
        _lifecycleHandler = null;
        _verticalGap = 0f;
        _initializedOwner = null;
        _initializedMenuManager = null;
    }
}
