// Stand-in for the Unity engine (physics queries, colliders, rigid bodies, joints), written for this project's tests; it is not Unity's code.
using System;

namespace UnityEngine;

/// <summary>
/// Rays, line casts and capsule checks are solved in closed form against the plane y = 0 and
/// against each enabled box collider, after moving the query into the box's own rotated and scaled
/// frame. Capsule colliders are stored but never hit by any query here, unlike Unity, where every
/// collider type takes part. No physics step runs, so bodies and joints only hold the values that
/// are set on them.
/// </summary>
public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public partial struct RaycastHit
{
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    // Null for the ground plane, which has no collider object.
    public Collider collider { get; set; }
    public Transform transform => collider != null ? collider.transform : null;
}

public partial class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
}

public partial class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
}

public partial class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    public int direction { get; set; } = 1;
}

public partial class Rigidbody : Component
{
    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    /// <summary>
    /// Only stored: nothing here moves a body by its velocities, while Unity's physics step
    /// integrates them every fixed update.
    /// </summary>
    public Vector3 linearVelocity { get; set; }
    public Vector3 angularVelocity { get; set; }
}

public partial class Joint : Component
{
    public Rigidbody connectedBody { get; set; }
}

public partial class ConfigurableJoint : Joint { }

// The world is the ground plane y = 0 (layer "terrain", Default when undefined) and the box
// colliders of active objects.
public static partial class Physics
{
    public const int DefaultRaycastLayers = ~(1 << 2);
    public static bool queriesHitTriggers { get; set; } = true;

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Cast(origin, direction.normalized, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);

    public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        Vector3 line = end - start;
        return Cast(start, line.normalized, line.magnitude, layerMask, queryTriggerInteraction, out _);
    }

    // True when the capsule touches the ground or a box (sampled along its axis).
    public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        if (HitsGround(layerMask) && Mathf.Min(start.y, end.y) - radius < 0f) return true;
        float length = (end - start).magnitude;
        // The axis is tested at spheres spaced about half a radius apart, at most 64 steps. For
        // radius 0.5 and length 3 this gives ceil(3 / 0.25) = 12 steps and 13 spheres. For length
        // 100 the 400 steps are clamped to 64, so the spheres sit about 1.56 apart, more than
        // their diameter of 1, and a thin box between two of them is missed. Unity's CheckCapsule
        // tests the whole capsule exactly.
        int steps = Mathf.Clamp(Mathf.CeilToInt(length / Mathf.Max(0.01f, radius * 0.5f)), 1, 64);
        foreach (BoxCollider box in Boxes(layerMask, queryTriggerInteraction))
        {
            Frame(box, out Vector3 centre, out Quaternion rotation, out Vector3 half);
            Quaternion inverse = Quaternion.Inverse(rotation);
            for (int i = 0; i <= steps; i++)
            {
                Vector3 local = inverse * (Vector3.Lerp(start, end, (float)i / steps) - centre);
                Vector3 outside = local - new Vector3(Mathf.Clamp(local.x, -half.x, half.x), Mathf.Clamp(local.y, -half.y, half.y), Mathf.Clamp(local.z, -half.z, half.z));
                if (outside.sqrMagnitude <= radius * radius) return true;
            }
        }
        return false;
    }

    private static int GroundLayer => Math.Max(0, LayerMask.NameToLayer("terrain"));
    private static bool HitsGround(int mask) => (mask & (1 << GroundLayer)) != 0;

    private static System.Collections.Generic.IEnumerable<BoxCollider> Boxes(int mask, QueryTriggerInteraction q)
    {
        bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
        foreach (GameObject go in StandInEngine.s_objects.ToArray())
        {
            if ((mask & (1 << go.layer)) == 0 || !go.activeInHierarchy) continue;
            foreach (BoxCollider box in go.GetComponents<BoxCollider>())
            {
                if (box.enabled && (triggers || !box.isTrigger)) yield return box;
            }
        }
    }

    private static void Frame(BoxCollider box, out Vector3 centre, out Quaternion rotation, out Vector3 half)
    {
        Transform t = box.transform;
        centre = t.TransformPoint(box.center);
        rotation = t.rotation;
        Vector3 s = Vector3.Scale(box.size, t.lossyScale) * 0.5f;
        half = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
    }

    private static bool Cast(Vector3 origin, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q, out RaycastHit hit)
    {
        hit = default;
        float best = maxDistance;
        bool found = false;
        if (HitsGround(mask) && origin.y >= 0f && direction.y < 0f && -origin.y / direction.y <= best)
        {
            best = -origin.y / direction.y;
            hit = new RaycastHit { point = origin + direction * best, normal = Vector3.up, distance = best };
            found = true;
        }
        foreach (BoxCollider box in Boxes(mask, q))
        {
            Frame(box, out Vector3 centre, out Quaternion rotation, out Vector3 half);
            Quaternion inverse = Quaternion.Inverse(rotation);
            Vector3 o = inverse * (origin - centre), d = inverse * direction;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            Vector3 normal = Vector3.zero;
            bool miss = false;
            for (int axis = 0; axis < 3 && !miss; axis++)
            {
                float oa = axis == 0 ? o.x : axis == 1 ? o.y : o.z, da = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
                float ha = axis == 0 ? half.x : axis == 1 ? half.y : half.z;
                if (Mathf.Abs(da) < 1e-8f) { miss = Mathf.Abs(oa) > ha; continue; }
                float t1 = (-ha - oa) / da, t2 = (ha - oa) / da;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near)
                {
                    near = t1;
                    normal = new Vector3(axis == 0 ? -Mathf.Sign(da) : 0f, axis == 1 ? -Mathf.Sign(da) : 0f, axis == 2 ? -Mathf.Sign(da) : 0f);
                }
                far = Mathf.Min(far, t2);
            }
            // A ray that starts inside a box does not hit it, as in Unity.
            if (miss || near > far || near < 0f || near > best) continue;
            best = near;
            hit = new RaycastHit { point = origin + direction * near, normal = rotation * normal, distance = near, collider = box };
            found = true;
        }
        return found;
    }
}
