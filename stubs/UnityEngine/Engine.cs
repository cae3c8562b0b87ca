// Stand-in for the Unity engine (frame loop, messages, coroutines, Instantiate, Destroy, time, input, layers), written for this project's tests; it is not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine;

// Stand-in only: drives the engine from a test or a host.
public static partial class StandInEngine
{
    internal static readonly List<GameObject> s_objects = new List<GameObject>();
    internal static readonly HashSet<string> s_tags = new HashSet<string> { "Untagged", "Respawn", "Finish", "EditorOnly", "MainCamera", "Player", "GameController" };
    internal static readonly string[] s_layers = new string[32];
    private static readonly List<Object> s_pendingDestroy = new List<Object>();
    private static readonly List<Coroutine> s_routines = new List<Coroutine>();
    private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
    private static readonly Dictionary<Type, List<FieldInfo>> s_fields = new Dictionary<Type, List<FieldInfo>>();
    private static int s_suspend;

    static StandInEngine()
    {
        for (int i = 0; i < 32; i++) s_layers[i] = "";
        s_layers[0] = "Default";
        s_layers[1] = "TransparentFX";
        s_layers[2] = "Ignore Raycast";
        s_layers[4] = "Water";
        s_layers[5] = "UI";
    }

    public static void DefineLayer(int layer, string name) => s_layers[layer] = name ?? "";
    public static void DefineTag(string tag) => s_tags.Add(tag);

    // One frame: time moves, Start then Update on running scripts, coroutines step, LateUpdate,
    // pending destroys, and the keys pressed for this frame are released.
    public static void Frame(float deltaTime = 0.02f)
    {
        // Frame never sends FixedUpdate or OnGUI, although Unity calls both as part of its frame
        // loop.
        Time.Advance(deltaTime);
        Input.BeginFrame();
        List<MonoBehaviour> running = new List<MonoBehaviour>();
        foreach (GameObject go in s_objects.ToArray())
        {
            if (!go.activeInHierarchy) continue;
            foreach (Component c in go.m_components)
            {
                if (c is MonoBehaviour b && b.m_enabled && b.m_awoken) running.Add(b);
            }
        }
        foreach (MonoBehaviour b in running)
        {
            if (b.m_started || !Runs(b)) continue;
            b.m_started = true;
            if (Send(b, "Start") is IEnumerator routine) b.StartCoroutine(routine);
        }
        foreach (MonoBehaviour b in running) if (b.m_started && Runs(b)) Send(b, "Update");
        StepRoutines();
        foreach (MonoBehaviour b in running) if (b.m_started && Runs(b)) Send(b, "LateUpdate");
        while (s_pendingDestroy.Count > 0)
        {
            Object[] pending = s_pendingDestroy.ToArray();
            s_pendingDestroy.Clear();
            foreach (Object o in pending) DestroyNow(o);
        }
        Input.EndFrame();
    }

    private static bool Runs(MonoBehaviour b) => !b.m_destroyed && b.m_enabled && b.m_gameObject.activeInHierarchy;

    internal static bool InActiveScene(Object o) =>
        o is GameObject go ? go.activeInHierarchy : o is Component c && c.m_gameObject != null && c.m_gameObject.activeInHierarchy;

    // Calls a message method (private or public, declared on the script's class or a base).
    internal static object Send(MonoBehaviour b, string message)
    {
        Type type = b.GetType();
        if (!s_messages.TryGetValue((type, message), out MethodInfo method))
        {
            for (Type t = type; t != typeof(MonoBehaviour) && method == null; t = t.BaseType)
            {
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            }
            s_messages[(type, message)] = method;
        }
        if (method == null) return null;
        try
        {
            return method.Invoke(b, null);
        }
        catch (TargetInvocationException e)
        {
            Debug.LogException(e.InnerException ?? e);
            return null;
        }
    }

    // Awake (once) and OnEnable/OnDisable after an object was made, (de)activated or moved.
    internal static void Refresh(GameObject go, bool deep)
    {
        if (s_suspend > 0 || go.m_destroyed) return;
        bool active = go.activeInHierarchy;
        foreach (Component c in go.m_components.ToArray())
        {
            if (!(c is MonoBehaviour b) || b.m_destroyed) continue;
            if (active && !b.m_awoken)
            {
                b.m_awoken = true;
                Send(b, "Awake");
            }
            RefreshBehaviour(b);
        }
        if (deep) foreach (Transform child in go.transform.m_children.ToArray()) Refresh(child.gameObject, true);
    }

    internal static void RefreshBehaviour(MonoBehaviour b)
    {
        if (s_suspend > 0 || b.m_destroyed || !b.m_awoken) return;
        bool on = b.m_enabled && b.m_gameObject.activeInHierarchy;
        if (on == b.m_onEnabled) return;
        b.m_onEnabled = on;
        Send(b, on ? "OnEnable" : "OnDisable");
    }

    internal static void QueueDestroy(Object o)
    {
        if (o is null || o.m_destroyed || s_pendingDestroy.Contains(o)) return;
        if (o is Transform) { Debug.LogError("Destroying the transform component is not permitted."); return; }
        s_pendingDestroy.Add(o);
    }

    internal static void DestroyNow(Object o)
    {
        if (o is null || o.m_destroyed) return;
        switch (o)
        {
            case GameObject go:
                Transform t = go.transform;
                t.m_parent?.m_children.Remove(t);
                t.m_parent = null;
                DestroyTree(go);
                break;
            case Transform _:
                Debug.LogError("Destroying the transform component is not permitted.");
                break;
            case Component c:
                DestroyComponent(c);
                break;
            default:
                o.m_destroyed = true;
                break;
        }
    }

    private static void DestroyTree(GameObject go)
    {
        foreach (Component c in go.m_components.ToArray()) if (!(c is Transform)) DestroyComponent(c);
        foreach (Transform child in go.transform.m_children.ToArray()) DestroyTree(child.gameObject);
        go.transform.m_destroyed = true;
        go.m_destroyed = true;
        s_objects.Remove(go);
    }

    private static void DestroyComponent(Component c)
    {
        if (c.m_destroyed) return;
        if (c is MonoBehaviour b)
        {
            if (b.m_onEnabled)
            {
                b.m_onEnabled = false;
                Send(b, "OnDisable");
            }
            if (b.m_awoken) Send(b, "OnDestroy");
        }
        c.m_destroyed = true;
        c.m_gameObject.m_components.Remove(c);
    }

    // Copies a whole hierarchy; references inside it point at the copies.
    internal static T Clone<T>(T original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation) where T : Object
    {
        if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
        GameObject source = original as GameObject ?? (original as Component)?.m_gameObject;
        // Only game objects and components can be copied here, while Unity's Instantiate also
        // copies other objects, such as a ScriptableObject.
        if (source is null) throw new ArgumentException("The stand-in copies only game objects and components.");
        var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
        GameObject copy;
        s_suspend++;
        try
        {
            copy = CloneTree(source, map);
            foreach (KeyValuePair<Object, Object> pair in map.ToList())
            {
                if (pair.Key is Component from) CopyFields(from, (Component)pair.Value, map);
            }
        }
        finally
        {
            s_suspend--;
        }
        copy.name = source.name + "(Clone)";
        Transform t = copy.transform;
        if (position.HasValue)
        {
            t.m_localPosition = position.Value;
            t.m_localRotation = rotation.Value;
        }
        else if (parent == null || worldSpace)
        {
            t.m_localPosition = source.transform.position;
            t.m_localRotation = source.transform.rotation;
        }
        if (parent != null) t.SetParent(parent, position.HasValue || worldSpace);
        Refresh(copy, true);
        return (T)map[original];
    }

    private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
    {
        var copy = new GameObject(source.name) { m_active = source.m_active, m_layer = source.m_layer, m_tag = source.m_tag };
        map[source] = copy;
        foreach (Component c in source.m_components) map[c] = copy.AddInternal(c.GetType());
        copy.transform.CopyLocal(source.transform);
        foreach (Transform child in source.transform.m_children)
        {
            Transform childCopy = CloneTree(child.gameObject, map).transform;
            childCopy.m_parent = copy.transform;
            copy.transform.m_children.Add(childCopy);
        }
        return copy;
    }

    private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
    {
        if (from is Behaviour b) ((Behaviour)to).m_enabled = b.m_enabled;
        Type type = from.GetType();
        if (!s_fields.TryGetValue(type, out List<FieldInfo> fields))
        {
            // Fields of the component's own classes; events and delegates are not copied, as in Unity.
            fields = new List<FieldInfo>();
            for (Type t = type; t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Transform); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Every instance field not marked NonSerialized is copied, private ones
                    // included, whereas Unity copies only serialized fields (public or marked
                    // SerializeField). A UnityEvent field is left as it is on the new component,
                    // whereas Unity copies its persistent listeners.
                    if (!f.IsDefined(typeof(NonSerializedAttribute), false) && !typeof(Delegate).IsAssignableFrom(f.FieldType) && !typeof(UnityEventBase).IsAssignableFrom(f.FieldType)) fields.Add(f);
                }
            }
            s_fields[type] = fields;
        }
        foreach (FieldInfo f in fields) f.SetValue(to, CopyValue(f.GetValue(from), map));
    }

    // Object references inside the copy are remapped; arrays and lists are new containers; the rest is shallow.
    private static object CopyValue(object value, Dictionary<Object, Object> map)
    {
        switch (value)
        {
            case Object o:
                return map.TryGetValue(o, out Object copy) ? copy : o;
            case Array array when array.Rank == 1:
                var newArray = (Array)array.Clone();
                if (!array.GetType().GetElementType().IsValueType)
                {
                    for (int i = 0; i < array.Length; i++) newArray.SetValue(CopyValue(array.GetValue(i), map), i);
                }
                return newArray;
            case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                var newList = (IList)Activator.CreateInstance(value.GetType(), list.Count);
                foreach (object item in list) newList.Add(CopyValue(item, map));
                return newList;
            // Any other reference value, such as an instance of a plain serializable class, is
            // shared between the original and the copy. Unity gives the copy its own instance.
            default:
                return value;
        }
    }

    internal static void StartRoutine(Coroutine c)
    {
        s_routines.Add(c);
        c.m_frame = Time.frameCount;
        Step(c);
    }

    private static void StepRoutines()
    {
        foreach (Coroutine c in s_routines.ToArray())
        {
            if (c.m_done) continue;
            if (c.m_owner.m_destroyed || !c.m_owner.m_gameObject.activeInHierarchy) { c.m_done = true; continue; }
            if (c.m_frame == Time.frameCount || (c.m_waitFor != null && !c.m_waitFor.m_done) || Time.s_time < c.m_until) continue;
            c.m_frame = Time.frameCount;
            Step(c);
        }
        s_routines.RemoveAll(c => c.m_done);
    }

    // Runs the routine to its next yield: null waits a frame, WaitForSeconds by Time.time,
    // a nested IEnumerator runs inside it, a Coroutine is waited for.
    private static void Step(Coroutine c)
    {
        c.m_waitFor = null;
        c.m_until = 0;
        while (!c.m_done)
        {
            if (c.m_stack.Count == 0) { c.m_done = true; return; }
            IEnumerator top = c.m_stack.Peek();
            bool more;
            try
            {
                more = top.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                c.m_done = true;
                return;
            }
            if (!more) { c.m_stack.Pop(); continue; }
            switch (top.Current)
            {
                case IEnumerator nested: c.m_stack.Push(nested); continue;
                case Coroutine other: c.m_waitFor = other; return;
                case WaitForSeconds wait: c.m_until = Time.s_time + wait.m_Seconds; return;
                // Any other yielded value only waits for the next frame's step. Instructions that
                // Unity times differently, such as WaitForEndOfFrame or WaitForFixedUpdate, are
                // therefore not honoured.
                default: return;
            }
        }
    }
}

public static partial class Time
{
    internal static double s_time, s_unscaledTime;

    public static float time => (float)s_time;
    public static float unscaledTime => (float)s_unscaledTime;
    public static float deltaTime { get; private set; }
    public static float unscaledDeltaTime { get; private set; }
    public static int frameCount { get; private set; }

    internal static void Advance(float dt)
    {
        // Both deltas always hold the same value because there is no Time.timeScale here, so time
        // and unscaledTime also advance together. In Unity, scaled time follows timeScale.
        unscaledDeltaTime = deltaTime = dt;
        s_time += dt;
        s_unscaledTime += dt;
        frameCount++;
    }
}

public static partial class Input
{
    private static readonly HashSet<KeyCode> s_pending = new HashSet<KeyCode>();
    private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();

    // The setter is stand-in only.
    public static Vector3 mousePosition { get; set; }
    public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
    /// <summary>
    /// GetKey answers exactly as GetKeyDown does, so a key counts as held only during the one frame
    /// after PressKey. Unity's GetKey stays true on every frame the key is held.
    /// </summary>
    public static bool GetKey(KeyCode key) => s_down.Contains(key);

    // Stand-in only: the key is down during the next frame.
    public static void PressKey(KeyCode key) => s_pending.Add(key);

    internal static void BeginFrame()
    {
        s_down.Clear();
        s_down.UnionWith(s_pending);
        s_pending.Clear();
    }

    internal static void EndFrame() => s_down.Clear();
}

public static partial class Random
{
    private static System.Random s_random = new System.Random();

    public static void InitState(int seed) => s_random = new System.Random(seed);
    public static int Range(int minInclusive, int maxExclusive) => maxExclusive > minInclusive ? s_random.Next(minInclusive, maxExclusive) : minInclusive;
    /// <summary>
    /// NextDouble stays below 1, so maxInclusive itself is practically never returned, although
    /// Unity's float Range includes it.
    /// </summary>
    public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)s_random.NextDouble() * (maxInclusive - minInclusive);
}

public static partial class Screen
{
    /// <summary>
    /// The screen size is fixed at 1920 by 1080, while Unity reports the size of the current window
    /// or display.
    /// </summary>
    public static int width => 1920;
    public static int height => 1080;
}

public partial struct LayerMask
{
    private int m_Mask;
    public int value { get => m_Mask; set => m_Mask = value; }
    public static implicit operator int(LayerMask mask) => mask.m_Mask;
    public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
    public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? StandInEngine.s_layers[layer] : "";
    public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(StandInEngine.s_layers, layerName);

    public static int GetMask(params string[] layerNames)
    {
        int mask = 0;
        foreach (string name in layerNames)
        {
            int layer = NameToLayer(name);
            if (layer >= 0) mask |= 1 << layer;
        }
        return mask;
    }
}

public enum KeyCode
{
    None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Delete = 127,
    Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
    KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    Mouse0 = 323, Mouse1, Mouse2
}
