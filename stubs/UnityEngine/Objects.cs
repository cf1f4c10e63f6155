// Stand-in for Unity's scene objects (UnityEngine.CoreModule): objects with instance ids that
// compare equal to null once destroyed, game objects holding components, and the transform
// hierarchy.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public class Object
{
    private static int _nextId;
    private readonly int _id = --_nextId;
    private bool _destroyed;
    private bool _dying;

    public string name { get; set; }

    public int GetInstanceID() => _id;

    public static void Destroy(Object obj)
    {
        // OnDestroy runs while the object still stands; it equals null after.
        if (obj == null || obj._dying) return;
        obj._dying = true;
        obj.Destroyed();
        obj._destroyed = true;
    }

    internal virtual void Destroyed() { }

    private static bool Alive(Object obj) => obj is not null && !obj._destroyed;

    public static bool operator ==(Object a, Object b)
    {
        // A destroyed object equals null, as in Unity.
        if (!Alive(a) || !Alive(b)) return !Alive(a) && !Alive(b);
        return ReferenceEquals(a, b);
    }

    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => other is Object o && this == o;
    public override int GetHashCode() => _id;
}

public sealed class GameObject : Object
{
    private readonly List<Component> _components = new();
    private bool _active = true;

    public GameObject() : this("New Game Object") { }

    public GameObject(string name)
    {
        this.name = name;
        transform = (Transform)AddComponent(typeof(Transform));
    }

    public Transform transform { get; }
    public int layer { get; set; }
    public bool activeSelf => _active;
    public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    public GameObject gameObject => this;

    public void SetActive(bool value)
    {
        if (_active == value) return;
        _active = value;
        if (value) PlayerLoop.WakeAll(this);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        Component component = (Component)Activator.CreateInstance(type, true);
        component.name = name;
        component.Attach(this);
        _components.Add(component);
        PlayerLoop.Added(component);
        return component;
    }

    public T GetComponent<T>() where T : class
    {
        foreach (Component component in _components)
            if (component is T found && component != null) return found;
        return null;
    }

    public bool TryGetComponent<T>(out T component) where T : class => (component = GetComponent<T>()) != null;

    public T GetComponentInParent<T>() where T : class
    {
        for (Transform t = transform; t != null; t = t.parent)
        {
            T found = t.gameObject.GetComponent<T>();
            if (found != null) return found;
        }
        return null;
    }

    // The object's own components first, then each child's, depth first.
    public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) where T : class
    {
        results.Clear();
        Collect(includeInactive, results);
    }

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
    {
        List<T> results = new();
        Collect(includeInactive, results);
        return results.ToArray();
    }

    private void Collect<T>(bool includeInactive, List<T> results) where T : class
    {
        if (!includeInactive && !activeInHierarchy) return;
        foreach (Component component in _components)
            if (component is T found && component != null) results.Add(found);
        foreach (Transform child in transform.Children)
            child.gameObject.Collect(includeInactive, results);
    }

    internal IReadOnlyList<Component> Components => _components;

    internal void Remove(Component component) => _components.Remove(component);

    internal override void Destroyed()
    {
        foreach (Component component in _components.ToArray())
            if (component is not Transform) Destroy(component);
        foreach (Transform child in transform.Children.ToArray())
            Destroy(child.gameObject);
        transform.SetParent(null);
        Destroy(transform);
    }
}

public class Component : Object
{
    public GameObject gameObject { get; private set; }
    public Transform transform => gameObject.transform;
    public int layer => gameObject.layer;

    internal void Attach(GameObject owner) => gameObject = owner;

    public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    public bool TryGetComponent<T>(out T component) where T : class => gameObject.TryGetComponent(out component);
    public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();
    public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) where T : class => gameObject.GetComponentsInChildren(includeInactive, results);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);

    internal override void Destroyed()
    {
        PlayerLoop.Removed(this);
        gameObject?.Remove(this);
    }
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
    public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
}

public sealed class Transform : Component
{
    private readonly List<Transform> _children = new();
    private Transform _parent;

    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    public Transform parent
    {
        get => _parent;
        set => SetParent(value);
    }

    internal List<Transform> Children => _children;

    public int childCount => _children.Count;
    public Transform GetChild(int index) => _children[index];

    public Vector3 position
    {
        get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
        set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => _parent == null ? localRotation : _parent.rotation * localRotation;
        set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
    }

    public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

    public Matrix4x4 localToWorldMatrix
    {
        get
        {
            Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
            return _parent == null ? local : _parent.localToWorldMatrix * local;
        }
    }

    public void GetPositionAndRotation(out Vector3 position, out Quaternion rotation)
    {
        position = this.position;
        rotation = this.rotation;
    }

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }

    public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);

    public Vector3 InverseTransformPoint(Vector3 point)
    {
        Vector3 local = Quaternion.Inverse(rotation) * (point - position);
        Vector3 scale = lossyScale;
        return new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
    }

    public bool IsChildOf(Transform other)
    {
        for (Transform t = this; t != null; t = t._parent)
            if (t == other) return true;
        return false;
    }

    public void SetParent(Transform parent) => SetParent(parent, true);

    public void SetParent(Transform parent, bool worldPositionStays)
    {
        Vector3 worldPosition = position;
        Quaternion worldRotation = rotation;
        _parent?._children.Remove(this);
        _parent = parent;
        _parent?._children.Add(this);
        if (worldPositionStays)
        {
            position = worldPosition;
            rotation = worldRotation;
        }
    }
}

public static class Time
{
    public static float time { get; internal set; }
    public static float deltaTime { get; internal set; }
}
