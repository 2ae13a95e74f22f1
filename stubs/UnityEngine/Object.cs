// Stand-in for UnityEngine.Object, Component, Behaviour and MonoBehaviour: a destroyed object compares equal to null.
using System.Collections;

namespace UnityEngine;

/// <summary>
/// Base of every engine object. Unity's rule: a destroyed object is equal to null.
/// </summary>
public class Object
{
    internal bool destroyed;

    public string name { get; set; } = "";

    /// <summary>
    /// Takes effect at the end of the frame.
    /// </summary>
    public static void Destroy(Object obj) => Engine.QueueDestroy(obj);

    /// <summary>
    /// Keeps the target's root object across scene loads.
    /// </summary>
    public static void DontDestroyOnLoad(Object target)
    {
        GameObject gameObject = target as GameObject ?? ((Component)target).gameObject;
        gameObject.transform.root.gameObject.kept = true;
    }

    /// <summary>
    /// The first live component of type T whose object is active in the hierarchy.
    /// </summary>
    public static T? FindObjectOfType<T>() where T : Object => Engine.FindObjectOfType<T>();

    public static bool operator ==(Object? a, Object? b)
    {
        bool aIsNull = a is null || a.destroyed;
        bool bIsNull = b is null || b.destroyed;
        return aIsNull || bIsNull ? aIsNull && bIsNull : ReferenceEquals(a, b);
    }

    public static bool operator !=(Object? a, Object? b) => !(a == b);

    public override bool Equals(object? other) => ReferenceEquals(this, other);

    public override int GetHashCode() => base.GetHashCode();
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; } = null!;

    public Transform transform => gameObject.transform;

    public T GetComponent<T>() => gameObject.GetComponent<T>();
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;

    public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
}

/// <summary>
/// Receives the engine's messages (Awake, OnEnable, Update, OnDisable, OnDestroy,
/// OnApplicationQuit) by name, and runs coroutines.
/// </summary>
public class MonoBehaviour : Behaviour
{
    public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);

    public void StopCoroutine(Coroutine routine) => Engine.StopCoroutine(routine);
}

/// <summary>
/// A running coroutine: it steps once a frame until it ends or is stopped.
/// </summary>
public sealed class Coroutine
{
    internal Coroutine(MonoBehaviour owner, IEnumerator routine, int startFrame)
    {
        Owner = owner;
        Routine = routine;
        StartFrame = startFrame;
    }

    internal MonoBehaviour Owner { get; }

    internal IEnumerator Routine { get; }

    internal int StartFrame { get; }
}
