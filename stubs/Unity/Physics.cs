// Stand-in for Unity's physics: box colliders on named layers, rays and box overlaps against them.
// Queries read the transforms as they are, so there is nothing to sync.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class LayerMask
    {
        // Unity's own layers, then the game's.
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "Player", "Area", "AreaTrigger", "Customization", "IsGroundedChecker", "DeskRender"
        };

        public static int NameToLayer(string name) => Array.IndexOf(Names, name);

        public static int GetMask(params string[] names)
            => names.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (mask, i) => mask | 1 << i);
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        // The box's centre and its three half-axes in the world.
        internal (Vector3 Center, Vector3[] Axes) World()
        {
            var m = transform.localToWorldMatrix;
            var half = size / 2f;
            return (m.MultiplyPoint3x4(center), new[]
            {
                m.MultiplyVector(new Vector3(half.x, 0, 0)), m.MultiplyVector(new Vector3(0, half.y, 0)),
                m.MultiplyVector(new Vector3(0, 0, half.z))
            });
        }
    }

    public struct RaycastHit
    {
        public float distance;
        public Vector3 point;
        public Collider collider;
    }

    public static class Physics
    {
        public static void SyncTransforms()
        {
        }

        /// <summary>
        /// UseGlobal counts as Collide here, so triggers are hit, which is Unity's default;
        /// Physics.queriesHitTriggers has no counterpart in this stub.
        /// </summary>
        private static IEnumerable<BoxCollider> Colliders(int mask, QueryTriggerInteraction triggers)
            => Object.FindObjectsByType<BoxCollider>(FindObjectsSortMode.None)
                .Where(c => c.enabled && (mask & 1 << c.gameObject.layer) != 0
                            && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore));

        // A ray that starts inside a box doesn't hit it, as in Unity.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int mask,
            QueryTriggerInteraction triggers)
        {
            var hits = new List<RaycastHit>();
            direction = direction.normalized;
            foreach (var box in Colliders(mask, triggers))
            {
                var toLocal = box.transform.worldToLocalMatrix;
                var o = toLocal.MultiplyPoint3x4(origin) - box.center;
                var d = toLocal.MultiplyVector(direction);
                var half = box.size / 2f;
                float enter = float.MinValue, exit = float.MaxValue;
                foreach (var (oi, di, hi) in new[] { (o.x, d.x, half.x), (o.y, d.y, half.y), (o.z, d.z, half.z) })
                {
                    if (MathF.Abs(di) < 1e-7f)
                    {
                        if (MathF.Abs(oi) > hi) exit = float.MinValue;
                        continue;
                    }
                    var (t1, t2) = ((-hi - oi) / di, (hi - oi) / di);
                    enter = MathF.Max(enter, MathF.Min(t1, t2));
                    exit = MathF.Min(exit, MathF.Max(t1, t2));
                }
                if (enter <= exit && enter > 0f && enter <= maxDistance)
                    hits.Add(new RaycastHit { distance = enter, point = origin + direction * enter, collider = box });
            }
            return hits.ToArray();
        }

        // Separating axes between the query box and each collider's box.
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int mask,
            QueryTriggerInteraction triggers)
        {
            var a = new[]
            {
                orientation * new Vector3(halfExtents.x, 0, 0), orientation * new Vector3(0, halfExtents.y, 0),
                orientation * new Vector3(0, 0, halfExtents.z)
            };
            return Colliders(mask, triggers).Where(box =>
            {
                var (c, b) = box.World();
                var between = c - center;
                var axes = a.Concat(b).Concat(a.SelectMany(x => b.Select(y => Vector3.Cross(x, y))));
                return axes.Where(l => l.sqrMagnitude > 1e-9f).Select(l => l.normalized).All(l =>
                    MathF.Abs(Vector3.Dot(between, l)) < a.Concat(b).Sum(h => MathF.Abs(Vector3.Dot(h, l))));
            }).ToArray<Collider>();
        }
    }
}
