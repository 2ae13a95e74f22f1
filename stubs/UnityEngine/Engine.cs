// Stand-in for Unity's player loop: frames, messages, coroutines, deferred destroys and the main-thread context.
using System.Collections;
using System.Reflection;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace UnityEngine;

/// <summary>
/// Runs frames as the engine does: a pending scene load, input, Update, queued continuations,
/// one step of each coroutine, then the deferred destroys.
/// </summary>
public static class Engine
{
    private const BindingFlags MessageFlags =
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

    internal static readonly List<GameObject> GameObjects = new();
    private static readonly List<Object> PendingDestroys = new();
    private static readonly List<Coroutine> Coroutines = new();
    private static readonly MainThreadContext Context = new();
    private static readonly Dictionary<(Type Type, string Message), MethodInfo?> MessageMethods = new();

    /// <summary>
    /// Starts the engine anew on this thread: no objects, scenes, input or queued work.
    /// </summary>
    public static void Start()
    {
        foreach (GameObject gameObject in GameObjects.Where(g => g.transform.parent == null).ToList())
        {
            DestroyNow(gameObject);
        }

        PendingDestroys.Clear();
        Coroutines.Clear();
        Context.Clear();
        SceneManager.Reset();
        InputState.Reset();
        SynchronizationContext.SetSynchronizationContext(Context);
    }

    public static void RunFrame()
    {
        // Set again each frame: a test runner may install its own context after Start.
        SynchronizationContext.SetSynchronizationContext(Context);
        Time.frameCount++;
        SceneManager.LoadPendingScene();
        InputState.BeginFrame();

        foreach (MonoBehaviour behaviour in Behaviours().ToList())
        {
            if (!behaviour.destroyed && behaviour.isActiveAndEnabled)
            {
                SendMessage(behaviour, "Update");
            }
        }

        Context.RunQueued();

        foreach (Coroutine coroutine in Coroutines.ToList())
        {
            // A coroutine resumes from the frame after it started.
            if (Coroutines.Contains(coroutine) && coroutine.StartFrame < Time.frameCount &&
                coroutine.Owner.isActiveAndEnabled)
            {
                Step(coroutine);
            }
        }

        FlushDestroys();
        InputState.EndFrame();
    }

    /// <summary>
    /// Sends OnApplicationQuit to every MonoBehaviour, then carries out the destroys it asked for.
    /// </summary>
    public static void Quit()
    {
        foreach (MonoBehaviour behaviour in Behaviours().ToList())
        {
            SendMessage(behaviour, "OnApplicationQuit");
        }

        FlushDestroys();
    }

    internal static IEnumerable<MonoBehaviour> Behaviours() =>
        GameObjects.SelectMany(gameObject => gameObject.components.OfType<MonoBehaviour>());

    internal static T? FindObjectOfType<T>() where T : Object =>
        GameObjects.Where(gameObject => gameObject.activeInHierarchy)
            .SelectMany(gameObject => gameObject.components.OfType<T>())
            .FirstOrDefault(component => component is not Behaviour behaviour || behaviour.enabled);

    /// <summary>
    /// Calls a message method by name, as Unity does, and logs what it throws. Each type's
    /// message methods are looked up once.
    /// </summary>
    internal static void SendMessage(MonoBehaviour behaviour, string message)
    {
        if (!MessageMethods.TryGetValue((behaviour.GetType(), message), out MethodInfo? method))
        {
            for (Type? type = behaviour.GetType(); type != null && method == null; type = type.BaseType)
            {
                method = type.GetMethod(message, MessageFlags, Type.EmptyTypes);
            }

            MessageMethods[(behaviour.GetType(), message)] = method;
        }

        try
        {
            method?.Invoke(behaviour, null);
        }
        catch (TargetInvocationException ex)
        {
            Debug.Log($"Exception in {behaviour.GetType().Name}.{message}: {ex.InnerException}");
        }
    }

    /// <summary>
    /// Applies a change to an object's hierarchy or flag, then sends OnEnable or OnDisable to the
    /// behaviours whose activeInHierarchy changed.
    /// </summary>
    internal static void ChangeActivation(GameObject gameObject, Action change)
    {
        List<GameObject> subtree = gameObject.transform.SelfAndDescendants().Select(t => t.gameObject).ToList();
        List<bool> before = subtree.Select(g => g.activeInHierarchy).ToList();
        change();

        for (int i = 0; i < subtree.Count; i++)
        {
            bool after = subtree[i].activeInHierarchy;
            if (after == before[i])
            {
                continue;
            }

            foreach (MonoBehaviour behaviour in subtree[i].components.OfType<MonoBehaviour>().ToList())
            {
                if (behaviour.enabled)
                {
                    SendMessage(behaviour, after ? "OnEnable" : "OnDisable");
                }
            }
        }
    }

    internal static void QueueDestroy(Object obj)
    {
        if (!PendingDestroys.Contains(obj))
        {
            PendingDestroys.Add(obj);
        }
    }

    /// <summary>
    /// OnDisable (if active), then OnDestroy; a GameObject takes its children with it.
    /// </summary>
    internal static void DestroyNow(Object obj)
    {
        if (obj.destroyed)
        {
            return;
        }

        if (obj is Component component)
        {
            DestroyComponent(component, component.gameObject.activeInHierarchy);
            component.gameObject.components.Remove(component);
            return;
        }

        GameObject gameObject = (GameObject)obj;
        foreach (Transform child in gameObject.transform.children.ToList())
        {
            DestroyNow(child.gameObject);
        }

        bool active = gameObject.activeInHierarchy;
        foreach (Component part in gameObject.components.ToList())
        {
            DestroyComponent(part, active);
        }

        gameObject.transform.parent?.children.Remove(gameObject.transform);
        gameObject.destroyed = true;
        GameObjects.Remove(gameObject);
    }

    internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
    {
        // The first step runs at once, up to the first yield.
        Coroutine coroutine = new(owner, routine, Time.frameCount);
        Coroutines.Add(coroutine);
        Step(coroutine);
        return coroutine;
    }

    internal static void StopCoroutine(Coroutine coroutine) => Coroutines.Remove(coroutine);

    private static void Step(Coroutine coroutine)
    {
        if (!coroutine.Routine.MoveNext())
        {
            Coroutines.Remove(coroutine);
        }
    }

    private static void DestroyComponent(Component component, bool active)
    {
        if (component is MonoBehaviour behaviour)
        {
            if (active && behaviour.enabled)
            {
                SendMessage(behaviour, "OnDisable");
            }

            SendMessage(behaviour, "OnDestroy");
            Coroutines.RemoveAll(coroutine => coroutine.Owner == behaviour);
        }

        component.destroyed = true;
    }

    private static void FlushDestroys()
    {
        List<Object> pending = PendingDestroys.ToList();
        PendingDestroys.Clear();
        pending.ForEach(DestroyNow);
    }

    /// <summary>
    /// Stand-in for Unity's main-thread context: an await resumes during a later frame.
    /// </summary>
    private sealed class MainThreadContext : SynchronizationContext
    {
        private readonly List<(SendOrPostCallback Callback, object? State)> _queue = new();

        public override void Post(SendOrPostCallback d, object? state) => _queue.Add((d, state));

        public override void Send(SendOrPostCallback d, object? state) => d(state);

        internal void Clear() => _queue.Clear();

        internal void RunQueued()
        {
            List<(SendOrPostCallback Callback, object? State)> queued = _queue.ToList();
            _queue.Clear();
            queued.ForEach(work => work.Callback(work.State));
        }
    }
}

public static class Time
{
    public static int frameCount { get; internal set; }
}

public static class Debug
{
    public static void Log(object message) => Console.WriteLine(message);
}
