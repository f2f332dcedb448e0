// Stand-in for UnityEngine's physics: raycasts hit only the terrain (EngineLoop.TerrainHeight), overlaps find nothing; colliders, Rigidbody, LayerMask.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    public struct LayerMask
    {
        static readonly string[] s_names = new string[32];
        static LayerMask()
        {
            string[] fixedNames = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, "effect", "character", "piece",
                "terrain", "item", "ghost", "character_trigger", "static_solid", "Default_small", "character_net", "character_ghost", "hitbox",
                "character_noenv", "vehicle", "piece_nonsolid", "viewblock", "WaterVolume", "weapon", "blocker", "pathblocker", "smoke", "skybox", "Player", "UI3D" };
            Array.Copy(fixedNames, s_names, 32);
        }
        public static int NameToLayer(string name) { int i = Array.IndexOf(s_names, name); return i; }
        public static int GetMask(params string[] names)
        {
            int m = 0;
            foreach (string n in names) { int i = NameToLayer(n); if (i >= 0) m |= 1 << i; }
            return m;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
    }
    public class CapsuleCollider : Collider { public float radius = 0.5f, height = 2f; public Vector3 center; }
    public class TerrainCollider : Collider { }

    public class Rigidbody : Component { }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = -1;
        internal static TerrainCollider s_terrain;

        static TerrainCollider Terrain()
        {
            if (s_terrain == null)
            {
                var go = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
                s_terrain = go.AddComponent<TerrainCollider>();
            }
            return s_terrain;
        }

        // Marches the ray and finds where it first goes from above the ground to below it.
        static bool Terrain(Vector3 origin, Vector3 dir, float maxDistance, int mask, out RaycastHit hit)
        {
            hit = default;
            Func<float, float, float> h = EngineLoop.TerrainHeight;
            if (h == null || (mask & (1 << LayerMask.NameToLayer("terrain"))) == 0) return false;
            dir = dir.normalized;
            if (dir.sqrMagnitude < 1e-10f) return false;
            // Infinite or longer rays are cut to 4000 m here, where Unity casts over the full
            // distance given.
            if (float.IsInfinity(maxDistance) || maxDistance > 4000f) maxDistance = 4000f;
            int steps = Math.Max(1, (int)Math.Ceiling(maxDistance / 0.25f));
            float step = maxDistance / steps;
            float prevT = 0f, prev = origin.y - h(origin.x, origin.z);
            if (prev < 0f) return false;
            for (int i = 1; i <= steps; i++)
            {
                float t = i * step;
                Vector3 p = origin + dir * t;
                float d = p.y - h(p.x, p.z);
                if (d <= 0f)
                {
                    float lo = prevT, hi = t;
                    for (int k = 0; k < 24; k++)
                    {
                        float mid = (lo + hi) * 0.5f;
                        Vector3 q = origin + dir * mid;
                        if (q.y - h(q.x, q.z) > 0f) lo = mid; else hi = mid;
                    }
                    Vector3 at = origin + dir * hi;
                    at.y = h(at.x, at.z);
                    // The normal is always straight up here, where Unity gives the terrain's
                    // surface normal at the hit point.
                    hit = new RaycastHit { point = at, normal = Vector3.up, distance = hi, collider = Terrain() };
                    return true;
                }
                prevT = t; prev = d;
            }
            return false;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Terrain(origin, direction, maxDistance, layerMask, out hitInfo);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Terrain(origin, direction, maxDistance, layerMask, out _);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Terrain(ray.origin, ray.direction, maxDistance, layerMask, out hitInfo);
        /// <summary>
        /// Gives at most one hit, the terrain's, where Unity fills the buffer with each collider on
        /// the mask that the ray crosses.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            if (results.Length == 0 || !Terrain(origin, direction, maxDistance, layerMask, out RaycastHit hit)) return 0;
            results[0] = hit;
            return 1;
        }

        /// <summary>
        /// Always finds nothing and leaves results untouched, where Unity fills it with the
        /// overlapping colliders on the mask.
        /// </summary>
        public static int OverlapCapsuleNonAlloc(Vector3 p0, Vector3 p1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => 0;
    }
}
