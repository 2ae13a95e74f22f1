// Stand-in for Unity's Input System: a mouse, a keyboard's Escape key and actions bound to it.
namespace UnityEngine.InputSystem;

public enum InputActionType
{
    Button,
}

/// <summary>
/// A button's state for the current frame; a queued press shows from the next frame on.
/// </summary>
public sealed class ButtonControl
{
    private bool _queued;

    public bool wasPressedThisFrame { get; private set; }

    public bool wasReleasedThisFrame { get; private set; }

    /// <summary>
    /// Presses and releases the button during the next frame.
    /// </summary>
    public void QueuePressAndRelease() => _queued = true;

    internal void BeginFrame()
    {
        wasPressedThisFrame = wasReleasedThisFrame = _queued;
        _queued = false;
    }

    internal void EndFrame() => wasPressedThisFrame = wasReleasedThisFrame = false;
}

public sealed class Vector2Control
{
    internal Vector2 value;

    public Vector2 ReadValue() => value;
}

public sealed class Mouse
{
    public static Mouse? current { get; internal set; }

    public Vector2Control position { get; } = new();

    public ButtonControl leftButton { get; } = new();

    /// <summary>
    /// Moves the cursor to a screen position.
    /// </summary>
    public void WarpCursorPosition(Vector2 newPosition) => position.value = newPosition;
}

public sealed class Keyboard
{
    public static Keyboard? current { get; internal set; }

    public ButtonControl escapeKey { get; } = new();
}

/// <summary>
/// Raises performed when its bound control is pressed while the action is enabled.
/// </summary>
public sealed class InputAction : IDisposable
{
    private readonly string? _binding;

    public InputAction(string? name = null, InputActionType type = default, string? binding = null)
    {
        _binding = binding;
        InputState.Actions.Add(this);
    }

    public event Action<CallbackContext>? performed;

    public bool enabled { get; private set; }

    public void Enable() => enabled = true;

    public void Disable() => enabled = false;

    public void Dispose()
    {
        enabled = false;
        InputState.Actions.Remove(this);
    }

    internal void Update()
    {
        ButtonControl? control = _binding == "<Keyboard>/escape" ? Keyboard.current?.escapeKey : null;
        if (enabled && control is { wasPressedThisFrame: true })
        {
            performed?.Invoke(new CallbackContext());
        }
    }

    public readonly struct CallbackContext
    {
    }
}

/// <summary>
/// The devices and actions of the running engine.
/// </summary>
internal static class InputState
{
    internal static readonly List<InputAction> Actions = new();

    internal static void Reset()
    {
        Actions.Clear();
        Mouse.current = new Mouse();
        Keyboard.current = new Keyboard();
    }

    internal static void BeginFrame()
    {
        Mouse.current?.leftButton.BeginFrame();
        Keyboard.current?.escapeKey.BeginFrame();
        Actions.ToList().ForEach(action => action.Update());
    }

    internal static void EndFrame()
    {
        Mouse.current?.leftButton.EndFrame();
        Keyboard.current?.escapeKey.EndFrame();
    }
}
