// Stand-in for UnityEngine's value types and the plain components the plugin touches (Canvas, Camera, AudioSource).
namespace UnityEngine;

public struct Vector2
{
    public float x;
    public float y;

    public Vector2(float x, float y)
    {
        this.x = x;
        this.y = y;
    }

    public static Vector2 zero => new(0f, 0f);

    public static Vector2 one => new(1f, 1f);

    public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0f);

    public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
}

public struct Vector3
{
    public float x;
    public float y;
    public float z;

    public Vector3(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);

    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
}

public struct Rect
{
    public Rect(float x, float y, float width, float height)
    {
        this.x = x;
        this.y = y;
        this.width = width;
        this.height = height;
    }

    /// <summary>
    /// Rect's coordinates are read-only in this stub, unlike Unity, whose x, y, width and height
    /// can also be set.
    /// </summary>
    public float x { get; }

    public float y { get; }

    public float width { get; }

    public float height { get; }

    public float yMin => y;

    public Vector2 center => new(x + width / 2f, y + height / 2f);

    public bool Contains(Vector2 point) => point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
}

public readonly record struct Color(float r, float g, float b, float a)
{
    public static Color clear => new(0f, 0f, 0f, 0f);

    public static Color black => new(0f, 0f, 0f, 1f);
}

public enum RenderMode
{
    ScreenSpaceOverlay,
}

public sealed class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; }

    public Camera? worldCamera { get; set; }
}

public sealed class Camera : Behaviour
{
}

public sealed class CanvasRenderer : Component
{
}

public sealed class Material : Object
{
}

public sealed class AudioSource : Behaviour
{
    public float volume { get; set; } = 1f;
}
