// Stand-in for the Unity engine (objects, game objects, components, transforms), written for this project's tests; it is not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine;

public enum FindObjectsSortMode { None, InstanceID }

public partial class UnityException : Exception
{
    public UnityException() { }
    public UnityException(string message) : base(message) { }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed partial class RequireComponent : Attribute
{
    public Type m_Type0, m_Type1;
    public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
}

[AttributeUsage(AttributeTargets.Field)]
public sealed partial class SerializeField : Attribute { }

public partial class Object
{
    private static int s_nextId;
    private static readonly object Mark = new object();
    // Every object made so far, weakly held: Resources.FindObjectsOfTypeAll reads it.
    internal static readonly ConditionalWeakTable<Object, object> s_all = new ConditionalWeakTable<Object, object>();
    private readonly int m_id;
    private string m_name = "";
    internal bool m_destroyed;

    public Object()
    {
        // IDs here start at 1 and only grow; Unity gives objects created at run time negative
        // instance IDs.
        m_id = ++s_nextId;
        s_all.Add(this, Mark);
    }

    public virtual string name { get => m_name; set => m_name = value; }
    public int GetInstanceID() => m_id;
    public override string ToString() => name + " (" + GetType().FullName + ")";
    public override int GetHashCode() => m_id;
    public override bool Equals(object other) => other == null ? m_destroyed : other is Object o && this == o;

    // A destroyed object equals null, as in Unity.
    public static bool operator ==(Object x, Object y)
    {
        bool xNull = x is null, yNull = y is null;
        if (xNull || yNull) return (xNull || x.m_destroyed) && (yNull || y.m_destroyed);
        return ReferenceEquals(x, y);
    }

    public static bool operator !=(Object x, Object y) => !(x == y);
    public static implicit operator bool(Object exists) => exists != null;

    public static void Destroy(Object obj) => StandInEngine.QueueDestroy(obj);
    public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) => StandInEngine.DestroyNow(obj);

    public static T Instantiate<T>(T original) where T : Object => StandInEngine.Clone(original, null, true, null, null);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => StandInEngine.Clone(original, parent, false, null, null);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
        StandInEngine.Clone(original, parent, worldPositionStays, null, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
        StandInEngine.Clone(original, null, true, position, rotation);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
        StandInEngine.Clone(original, parent, true, position, rotation);

    // Objects of active game objects only.
    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
        Resources.FindObjectsOfTypeAll<T>().Where(StandInEngine.InActiveScene).ToArray();
}

public static partial class Resources
{
    // Every live object of the type, scene or not (prefabs under inactive roots too), oldest first.
    public static T[] FindObjectsOfTypeAll<T>() where T : Object
    {
        var found = new List<T>();
        foreach (KeyValuePair<Object, object> entry in (IEnumerable<KeyValuePair<Object, object>>)Object.s_all)
        {
            if (entry.Key is T t && !entry.Key.m_destroyed) found.Add(t);
        }
        return found.OrderBy(o => o.GetInstanceID()).ToArray();
    }
}

public sealed partial class GameObject : Object
{
    internal readonly List<Component> m_components = new List<Component>();
    internal bool m_active = true;
    internal int m_layer;
    internal string m_tag = "Untagged";

    public GameObject() : this("New Game Object") { }

    public GameObject(string name)
    {
        this.name = name;
        m_components.Add(NewComponent(typeof(Transform)));
        StandInEngine.s_objects.Add(this);
    }

    public GameObject(string name, params Type[] components) : this(name)
    {
        foreach (Type type in components) AddComponent(type);
    }

    public Transform transform => (Transform)m_components[0];
    public GameObject gameObject => this;
    public bool activeSelf => m_active;
    public bool activeInHierarchy => !m_destroyed && m_active && (transform.m_parent == null || transform.m_parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        // Calling this on a destroyed object silently does nothing here; Unity throws a
        // MissingReferenceException when a destroyed object is used.
        if (m_active == value || m_destroyed) return;
        m_active = value;
        StandInEngine.Refresh(this, true);
    }

    public int layer { get => m_layer; set => m_layer = value; }

    public string tag
    {
        get => m_tag;
        set
        {
            if (!StandInEngine.s_tags.Contains(value)) throw new UnityException("Tag: " + value + " is not defined.");
            m_tag = value;
        }
    }

    public bool CompareTag(string tag) => m_tag == tag;

    public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
    public Component GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);
    public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        Collect(found, includeInactive);
        return found.ToArray();
    }

    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

    public T GetComponentInParent<T>(bool includeInactive = false)
    {
        for (Transform t = transform; t != null; t = t.m_parent)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
            T found = t.gameObject.GetComponent<T>();
            if (found != null) return found;
        }
        return default;
    }

    private void Collect<T>(List<T> found, bool includeInactive)
    {
        if (!includeInactive && !activeInHierarchy) return;
        found.AddRange(m_components.OfType<T>());
        foreach (Transform child in transform.m_children) child.gameObject.Collect(found, includeInactive);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type componentType)
    {
        foreach (RequireComponent need in componentType.GetCustomAttributes(typeof(RequireComponent), true))
        {
            foreach (Type type in new[] { need.m_Type0, need.m_Type1 })
            {
                if (type != null && GetComponent(type) == null) AddComponent(type);
            }
        }
        Component added = AddInternal(componentType);
        StandInEngine.Refresh(this, false);
        return added;
    }

    internal Component AddInternal(Type type)
    {
        if (!typeof(Transform).IsAssignableFrom(type))
        {
            Component component = NewComponent(type);
            m_components.Add(component);
            return component;
        }
        // A RectTransform takes the place of the plain Transform.
        Transform old = transform;
        if (type.IsInstanceOfType(old)) return old;
        var replacement = (Transform)NewComponent(type);
        replacement.CopyLocal(old);
        replacement.m_parent = old.m_parent;
        if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = replacement;
        foreach (Transform child in old.m_children)
        {
            child.m_parent = replacement;
            replacement.m_children.Add(child);
        }
        old.m_children.Clear();
        old.m_destroyed = true;
        m_components[0] = replacement;
        return replacement;
    }

    private Component NewComponent(Type type)
    {
        var component = (Component)Activator.CreateInstance(type, true);
        component.m_gameObject = this;
        return component;
    }
}

public partial class Component : Object
{
    internal GameObject m_gameObject;

    public GameObject gameObject => m_gameObject;
    public Transform transform => m_gameObject.transform;
    public override string name { get => m_gameObject != null ? m_gameObject.name : base.name; set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; } }
    public T GetComponent<T>() => m_gameObject.GetComponent<T>();
    public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
    public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentInParent<T>(includeInactive);
}

public partial class Behaviour : Component
{
    internal bool m_enabled = true;

    public bool enabled
    {
        get => m_enabled;
        set
        {
            if (m_enabled == value) return;
            m_enabled = value;
            if (this is MonoBehaviour behaviour) StandInEngine.RefreshBehaviour(behaviour);
        }
    }

    public bool isActiveAndEnabled => m_enabled && m_gameObject.activeInHierarchy;
}

public partial class MonoBehaviour : Behaviour
{
    internal bool m_awoken, m_started, m_onEnabled;

    public Coroutine StartCoroutine(IEnumerator routine)
    {
        if (routine == null) throw new NullReferenceException("routine is null");
        if (!gameObject.activeInHierarchy)
        {
            Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
            return null;
        }
        var coroutine = new Coroutine { m_owner = this };
        coroutine.m_stack.Push(routine);
        StandInEngine.StartRoutine(coroutine);
        return coroutine;
    }
}

public partial class YieldInstruction { }

public sealed partial class WaitForSeconds : YieldInstruction
{
    internal readonly float m_Seconds;
    public WaitForSeconds(float seconds) { m_Seconds = seconds; }
}

public sealed partial class Coroutine : YieldInstruction
{
    internal MonoBehaviour m_owner;
    internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
    internal double m_until;
    internal Coroutine m_waitFor;
    internal bool m_done;
    internal int m_frame;
}

public partial class Transform : Component, IEnumerable
{
    internal Vector3 m_localPosition;
    internal Quaternion m_localRotation = Quaternion.identity;
    internal Vector3 m_localScale = Vector3.one;
    internal Transform m_parent;
    internal readonly List<Transform> m_children = new List<Transform>();

    internal void CopyLocal(Transform from)
    {
        m_localPosition = from.m_localPosition;
        m_localRotation = from.m_localRotation;
        m_localScale = from.m_localScale;
    }

    public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
    public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value; }
    public Vector3 localScale { get => m_localScale; set => m_localScale = value; }

    public Vector3 position
    {
        get => m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
        set => m_localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
        set => m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
    }

    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);
    public Vector3 forward => rotation * Vector3.forward;

    public Vector3 TransformPoint(Vector3 position)
    {
        Vector3 p = m_localPosition + m_localRotation * Vector3.Scale(m_localScale, position);
        return m_parent == null ? p : m_parent.TransformPoint(p);
    }

    public Vector3 InverseTransformPoint(Vector3 position)
    {
        if (m_parent != null) position = m_parent.InverseTransformPoint(position);
        return Divide(Quaternion.Inverse(m_localRotation) * (position - m_localPosition), m_localScale);
    }

    private static Vector3 Divide(Vector3 a, Vector3 b) =>
        new Vector3(b.x != 0f ? a.x / b.x : a.x, b.y != 0f ? a.y / b.y : a.y, b.z != 0f ? a.z / b.z : a.z);

    public Transform parent { get => m_parent; set => SetParent(value, true); }
    public int childCount => m_children.Count;
    public Transform GetChild(int index) => m_children[index];

    public void SetParent(Transform parent) => SetParent(parent, true);

    public void SetParent(Transform parent, bool worldPositionStays)
    {
        if (ReferenceEquals(parent, m_parent)) return;
        for (Transform t = parent; t != null; t = t.m_parent)
        {
            if (ReferenceEquals(t, this)) throw new UnityException("A transform cannot be its own ancestor.");
        }
        Vector3 worldPosition = position, worldScale = lossyScale;
        Quaternion worldRotation = rotation;
        m_parent?.m_children.Remove(this);
        m_parent = parent;
        parent?.m_children.Add(this);
        if (worldPositionStays)
        {
            position = worldPosition;
            rotation = worldRotation;
            m_localScale = parent == null ? worldScale : Divide(worldScale, parent.lossyScale);
        }
        StandInEngine.Refresh(gameObject, true);
    }

    // A path of child names separated by '/'.
    public Transform Find(string n)
    {
        Transform current = this;
        foreach (string part in n.Split('/'))
        {
            if (part.Length == 0) continue;
            current = current.m_children.FirstOrDefault(c => c.name == part);
            if (current == null) return null;
        }
        return current;
    }

    public bool IsChildOf(Transform parent)
    {
        for (Transform t = this; t != null; t = t.m_parent) if (ReferenceEquals(t, parent)) return true;
        return false;
    }

    /// <summary>
    /// A root transform always reports index 0 here; Unity gives a root object its position among
    /// the scene's root objects.
    /// </summary>
    public int GetSiblingIndex() => m_parent == null ? 0 : m_parent.m_children.IndexOf(this);

    public void SetSiblingIndex(int index)
    {
        // Reordering a root transform does nothing here; Unity moves a root object within the
        // scene's list of root objects.
        if (m_parent == null) return;
        List<Transform> siblings = m_parent.m_children;
        siblings.Remove(this);
        siblings.Insert(Mathf.Clamp(index, 0, siblings.Count), this);
    }

    public void SetAsFirstSibling() => SetSiblingIndex(0);
    /// <summary>
    /// The loop runs over a copy of the child list, so children that are reparented or destroyed
    /// during a foreach are still visited; Unity reads the live children by index, so changing them
    /// mid-loop skips or repeats children there.
    /// </summary>
    public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();
}

public static partial class Debug
{
    /// <summary>
    /// Messages only go to the console streams here, with no context object, stack trace or log
    /// callback; Unity sends them through its own log handler.
    /// </summary>
    public static void Log(object message) => Console.Out.WriteLine(message);
    public static void LogWarning(object message) => Console.Out.WriteLine("Warning: " + message);
    public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
}
