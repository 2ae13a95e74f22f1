// Stand-in for UnityEngine.GameObject, Transform and RectTransform: hierarchy, activation and layout in screen pixels.
namespace UnityEngine;

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();
    internal bool kept;

    /// <summary>
    /// A RectTransform among the types replaces the Transform; the other types are added in order.
    /// </summary>
    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        Type transformType = components.FirstOrDefault(typeof(Transform).IsAssignableFrom) ?? typeof(Transform);
        transform = (Transform)Activator.CreateInstance(transformType)!;
        transform.gameObject = this;
        this.components.Add(transform);
        Engine.GameObjects.Add(this);

        foreach (Type type in components.Where(type => !typeof(Transform).IsAssignableFrom(type)))
        {
            AddComponent(type);
        }
    }

    public Transform transform { get; }

    public bool activeSelf { get; private set; } = true;

    public bool activeInHierarchy =>
        activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    /// <summary>
    /// Sets the flag first, then sends OnEnable or OnDisable where activeInHierarchy changed.
    /// </summary>
    public void SetActive(bool value) => Engine.ChangeActivation(this, () => activeSelf = value);

    /// <summary>
    /// Null when there is none; like Unity's, the result is not annotated for nullability.
    /// </summary>
    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault()!;

    public T GetComponentInParent<T>()
    {
        for (Transform? current = transform; current != null; current = current.parent)
        {
            T component = current.gameObject.GetComponent<T>();
            if (component is not null)
            {
                return component;
            }
        }

        return default!;
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    /// <summary>
    /// Awake runs at once, then OnEnable if the object is active in the hierarchy.
    /// </summary>
    public Component AddComponent(Type type)
    {
        Component component = (Component)Activator.CreateInstance(type, nonPublic: true)!;
        component.gameObject = this;
        components.Add(component);

        if (component is MonoBehaviour behaviour)
        {
            Engine.SendMessage(behaviour, "Awake");
            if (behaviour.isActiveAndEnabled)
            {
                Engine.SendMessage(behaviour, "OnEnable");
            }
        }

        return component;
    }
}

public class Transform : Component
{
    internal readonly List<Transform> children = new();

    public Transform? parent { get; private set; }

    public Transform root => parent == null ? this : parent.root;

    public Vector3 localPosition { get; set; }

    /// <summary>
    /// Screen position: the parent's position plus the local position.
    /// </summary>
    public Vector3 position
    {
        get => parent == null ? localPosition : parent.position + localPosition;
        set => localPosition = parent == null ? value : value - parent.position;
    }

    public void SetParent(Transform? parent, bool worldPositionStays)
    {
        Vector3 worldPosition = position;
        Engine.ChangeActivation(gameObject, () =>
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        });

        if (worldPositionStays)
        {
            position = worldPosition;
        }
    }

    public Vector3 TransformPoint(Vector3 localPoint) => position + localPoint;

    public Transform? Find(string name) => children.FirstOrDefault(child => child.gameObject.name == name);

    internal IEnumerable<Transform> SelfAndDescendants() =>
        children.ToList().SelectMany(child => child.SelfAndDescendants()).Prepend(this);
}

public sealed class RectTransform : Transform
{
    public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);

    public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);

    public Vector2 pivot { get; set; } = new(0.5f, 0.5f);

    public Vector2 sizeDelta { get; set; }

    public Vector2 offsetMin { get; set; }

    public Vector2 offsetMax { get; set; }

    /// <summary>
    /// Local rect around the pivot, from sizeDelta.
    /// </summary>
    public Rect rect => new(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
}

public static class RectTransformUtility
{
    /// <summary>
    /// Tests the transform's rect at its screen position. Overlay canvases need no camera.
    /// </summary>
    public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera? cam)
    {
        Rect local = rect.rect;
        Vector3 position = rect.position;
        return new Rect(position.x + local.x, position.y + local.y, local.width, local.height).Contains(screenPoint);
    }
}
