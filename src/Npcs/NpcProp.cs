using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace PeonsPeasants.Npcs;

// The thing an NPC holds: the model for a job (the game's own item model, or a prop from
// this mod's own bundle), carried in the right hand. The model's shape is measured here
// once per source and posed along the hand's line.
//
// The grip is measured from the rig, not guessed at: the body skin's bind poses give the
// forearm-to-hand line in the root's own frame, and the model is posed so its handle lies
// along that line, its head off it.
//
// What is shown when is decided by the caller through Tick; this is the measuring and the hold.
internal sealed class NpcProp
{
    internal const string ChildName = "PeonsProp";

    // Where the handle sits in the hand, in the hand's own frame: up the forearm's line
    // and toward the thumb.
    private const float GripAlong = 0.10f;  // up the hand's line, from the wrist toward the knuckles
    private const float GripIn = 0.03f;     // toward the thumb (a little clear of the palm)

    // how long it takes to grow in or shrink away
    private const float PopSeconds = 0.18f;

    private readonly Transform _holder;
    private readonly Vector3 _fullScale;
    private readonly string _label;
    private float _shown;     // how grown-in it is right now (0..1)
    private bool _want;       // whether it is meant to be shown at all (its job is on)

    private sealed class Grip
    {
        public Transform Hand;        // the hand bone (child of the body's root)
        public Vector3 Thumb;         // which way the thumb's back points, in the hand's frame
        public Vector3 Fingers;       // along the hand's line, wrist to knuckles, in the hand's frame
        public Vector3 Centre;        // where the fingers hold it, in the hand's frame
    }

    // Lab tweaks: a per-NPC override of the hold (tilt, roll, along, hands).
    private static readonly Dictionary<string, float[]> s_lab = new(StringComparer.Ordinal);
    /// <summary>
    /// A null id is stored under the empty key, the same key Attach looks up, so both meet. A later
    /// call replaces the earlier one, and the hand count rides along as a float.
    /// </summary>
    internal static void LabTweak(string npcId, float tilt, float roll, float along, int hands) => s_lab[npcId ?? ""] = new[] { tilt, roll, along, (float)hands };

    /// <summary>
    /// Below 0.02 reads as hidden and above 0.98 as shown; anything between is still growing in or
    /// shrinking away.
    /// </summary>
    internal string State => _label + " " + (_shown > 0.98f ? "shown" : _shown > 0.02f ? "appearing" : "hidden");

    /// <summary>
    /// Counts only renderers that are enabled, and is 0 while the holder or any parent is inactive.
    /// </summary>
    internal int Drawn => _holder != null && _holder.gameObject.activeInHierarchy
        ? _holder.GetComponentsInChildren<Renderer>(false).Count(r => r != null && r.enabled) : 0;

    // The model's shape along its own handle: where the head points, which way the blade
    // lies, a point on the handle's line, and where the handle's two ends are along it.
    private sealed class Shape
    {
        public Vector3 Head;     // along the handle toward the head, in the holder's frame
        public Vector3 Blade;    // the box's second-longest side, toward its larger half
        public Vector3 Near;     // a point ON the handle's line
        public float ButtAt;     // the handle's end, along its line
        public float HeadAt;     // the head's end, along it
        public float Size;       // the model's longest box side
        public string How;       // how the line was found (for the log)
        public int Axis;         // the model's longest box axis: 0 = x, 1 = y, 2 = z
        public float Off;        // how far the handle's line runs off that axis, in degrees
    }

    // Per-model measurements, shared by every holder, keyed by the model's source.
    private static readonly Dictionary<string, Shape> s_shapes = new(StringComparer.Ordinal);

    private NpcProp(Transform holder, Vector3 fullScale, string label, Grip right, Grip left, Shape shape, float along, bool hangs)
    {
        _hangs = hangs;
        _holder = holder;
        _fullScale = fullScale;
        _label = label;
        _right = right;
        _left = left;
        _shape = shape;
        _along = along;
        // the hold Attach set, which Follow starts again from each frame
        _holdRot = holder.localRotation;
        _holdPos = holder.localPosition;
        // first thing: nothing shows until the job starts holding
        holder.gameObject.SetActive(false);
    }

    // Builds the held model for `spec` in the body's right hand (and measures the left
    // hand too for a two-handed hold); null when the body has no hand or there is no model.
    internal static NpcProp Attach(Transform root, GameObject body, string asset, string npcId, PropSpec spec)
    {
        // A lab's tuned hold for this NPC replaces the spec's own.
        if (s_lab.TryGetValue(npcId ?? "", out var tweak)) spec = spec.With(tweak[0], tweak[1], tweak[2], (int)tweak[3]);

        // The body's own skin is where the arm bones are (the mesh's bindposes give the
        // arms' lines); it is the measure - the item below is only what is in the hand.
        var all = body.GetComponentsInChildren<Transform>(true);
        // Bind poses are read by bone index in MeasureGrip, so only skins with one bind pose per
        // bone qualify. Of those, the skin with the most vertices is taken as the body.
        var smr = body.GetComponentsInChildren<SkinnedMeshRenderer>(true)
            .Where(r => r != null && r.sharedMesh != null && r.bones != null && r.bones.Length > 0
                        && r.sharedMesh.bindposes.Length == r.bones.Length)
            .OrderByDescending(r => r.sharedMesh.vertexCount)
            .FirstOrDefault();
        var right = smr != null ? MeasureGrip(root, smr, all, "Right") : null;
        Grip left = null;
        // The left grip is measured only for a hold of two or more hands; with no left grip,
        // Follow does nothing unless the prop hangs.
        if (smr != null && spec.Hands >= 2) left = MeasureGrip(root, smr, all, "Left");
        if (right == null) { Once(asset + "|nohand", "[npcs] Meshy body " + asset + ": no right arm bones with a bind pose, so it holds no " + spec.Name); return null; }

        var holder = new GameObject(ChildName).transform;
        var model = Model(spec, root, smr, holder, out var source);
        if (model == null)
        {
            // The unused holder is destroyed so no empty child is left behind.
            UnityEngine.Object.Destroy(holder.gameObject);
            return null;
        }

        // whatever it is, it reads as part of the character (in the layer the body is in)
        foreach (var t in holder.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = root.gameObject.layer;

        // Shapes are in the holder's frame, and every holder builds the same model the same way,
        // so one measurement serves every NPC using this source.
        if (!s_shapes.TryGetValue(source, out var shape))
        {
            shape = Measure(holder, model);
            if (shape == null)
            {
                UnityEngine.Object.Destroy(holder.gameObject);
                Once(asset + "|noshape", "[npcs] Meshy body " + asset + ": the " + spec.Name + "'s model (" + source
                    + ") has no mesh, so it holds none");
                return null;
            }
            s_shapes[source] = shape;
        }
        // a game item that is too big falls back to our own model
        if (spec.Item != null && source == spec.Item && shape.Size > spec.MaxSize && spec.Own != null)
        {
            Once(asset + "|big", string.Format("[npcs] the game's {0} is {1:0.00} m long (over {2:0.00}): {3} uses our own model instead",
                spec.Item, shape.Size, spec.MaxSize, spec.Name));
            UnityEngine.Object.Destroy(holder.gameObject);
            return Attach(root, body, asset, npcId, new PropSpec(spec.Name, null, spec.Own, spec.Tilt, spec.Roll, spec.Along, spec.MaxSize, spec.Hands, spec.Hangs));
        }

        var tilt = spec.Tilt * Mathf.Deg2Rad;
        // Tilt turns the pair of hand directions in their own plane. At 0 the head points along
        // the thumb side; at 90 it points along the hand's line.
        var right0 = (Mathf.Cos(tilt) * right.Thumb + Mathf.Sin(tilt) * right.Fingers).normalized;
        var down0 = (-Mathf.Sin(tilt) * right.Thumb + Mathf.Cos(tilt) * right.Fingers).normalized;
        // Roll turns the blade's direction about the head's direction.
        var want = Quaternion.AngleAxis(spec.Roll, right0) * down0; // the twist about its own axis
        // in the holder's own frame: the model's head along the tilted line, its blade
        // toward the twisted side
        var rot = Quaternion.LookRotation(right0, want) * Quaternion.Inverse(Quaternion.LookRotation(shape.Head, shape.Blade));

        var scale = right.Hand.lossyScale.x;
        holder.SetParent(right.Hand, false);
        // The holder undoes the hand's world scale, taken from x alone, so the model keeps its own
        // size. A hand lossyScale of 0.01 gives a holder scale of 100.
        var full = Vector3.one / scale;
        holder.localScale = full;
        holder.localRotation = rot;
        // A point p in the holder sits at localPosition + rot * (p / scale) in the hand. So this
        // puts the grip point, Along past Near on the handle, exactly on the hand's Centre.
        holder.localPosition = right.Centre - rot * (shape.Near + shape.Head * spec.Along) / scale;
        var prop = new NpcProp(holder, full, spec.Name + " (" + source + ")" + (left != null ? ", two hands" : "") + (spec.Hangs ? ", hanging" : ""), right, left, shape, spec.Along, spec.Hangs);
        // Logged once per body asset, so only the first prop a body holds is reported.
        Once(asset, string.Format("[npcs] Meshy body {0} holds a {1} ({2}): {3:0.00} m long, its shaft's line from {4} {5:0} deg off its box's {6}, " +
                                  "the player's grip {7:0.00} m from its butt; hand scale {8:F3}",
            asset, spec, source, shape.HeadAt - shape.ButtAt, shape.How, shape.Off, "xyz"[shape.Axis], -shape.ButtAt, right.Hand.lossyScale));
        return prop;
    }

    // The thing itself: the game's own item model (the item's attach part) or one of this
    // bundle's own props; null when neither is there.
    private static GameObject Model(PropSpec spec, Transform root, SkinnedMeshRenderer bodySkin, Transform holder, out string source)
    {
        source = null;
        if (spec.Item != null)
        {
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(spec.Item) : null;
            Transform attach = null, equipOffset = null;
            if (prefab != null)
                foreach (Transform c in prefab.transform)
                {
                    // Only direct children of the item prefab are searched for these names.
                    if (c.name == "attach") attach = c;
                    else if (c.name == "equipoffset") equipOffset = c;
                }
            if (attach != null)
            {
                var model = UnityEngine.Object.Instantiate(attach.gameObject, holder, false);
                model.name = attach.name;
                model.SetActive(true);
                // the item's equip offset, when it has one, places the model
                model.transform.localPosition = equipOffset != null ? equipOffset.position : Vector3.zero;
                model.transform.localRotation = equipOffset != null ? equipOffset.rotation : Quaternion.identity;
                // a held item: colliders off, its "equiped" part on, and no particles
                foreach (var c in model.GetComponentsInChildren<Collider>(true)) c.enabled = false;
                var equipped = model.transform.Find("equiped");
                if (equipped != null) equipped.gameObject.SetActive(true);
                foreach (var ps in model.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // Emission is stopped and cleared before the object is switched off, so no
                    // particles already spawned stay visible.
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    ps.gameObject.SetActive(false);
                }
                source = spec.Item;
                return model;
            }
            Once("noitem|" + spec.Item, "[npcs] the game has no item '" + spec.Item + "' with an attach model"
                + (spec.Own != null ? ": " + spec.Name + " uses our own model" : ": no " + spec.Name + " is held"));
        }
        if (spec.Own != null)
        {
            var src = MeshyBodies.PropPrefab(spec.Own);
            if (src == null)
            {
                Once("noprop|" + spec.Own, "[npcs] the body bundle has no prop '" + spec.Own + "': no " + spec.Name + " is held");
                return null;
            }
            var model = UnityEngine.Object.Instantiate(src, holder, false);
            model.name = "prop_" + spec.Own;
            model.SetActive(true);
            // the prop's material, picked with the body's own material as a reference,
            // goes on every one of its renderers
            var mat = MeshyBodies.PropMaterial(spec.Own, bodySkin != null ? bodySkin.sharedMaterial : null);
            foreach (var r in model.GetComponentsInChildren<Renderer>(true))
                if (r != null)
                {
                    r.enabled = true;
                    if (mat != null)
                    {
                        // sharedMaterials hands back a copy, so the filled array must be assigned
                        // back. Keeping its length keeps one material per submesh.
                        var mats = r.sharedMaterials;
                        for (int z = 0; z < mats.Length; z++) mats[z] = mat;
                        r.sharedMaterials = mats;
                    }
                }
            source = "prop_" + spec.Own;
            return model;
        }
        return null;
    }

    // A model's shape: the box over all its meshes gives the longest side and the blade's
    // side; the main mesh is the one that spans most of the longest side, and the handle's
    // line is measured through it.
    private static Shape Measure(Transform holder, GameObject model)
    {
        var set = false; var bounds = new Bounds();
        var meshes = new List<(Renderer r, Mesh m, Bounds b)>();
        foreach (var r in holder.GetComponentsInChildren<Renderer>(true))
        {
            if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
            var sr = r as SkinnedMeshRenderer;
            var mf = sr != null ? null : r.GetComponent<MeshFilter>();
            var m = sr != null ? sr.sharedMesh : mf != null ? mf.sharedMesh : null;
            if (m == null) continue;
            var m2h = holder.worldToLocalMatrix * r.transform.localToWorldMatrix;
            var c = m.bounds.center; var e = m.bounds.extents;
            var mb = new Bounds(); // the mesh's box, across its corners, in the holder's frame
            // Bits 0, 1 and 2 of z pick the sign on x, y and z, giving the box's 8 corners. A mesh
            // turned inside the holder gets a larger box here than its own.
            for (int z = 0; z < 8; z++)
            {
                var corner = m2h.MultiplyPoint3x4(c + Vector3.Scale(e,
                    new Vector3((z & 1) == 0 ? -1f : 1f, (z & 2) == 0 ? -1f : 1f, (z & 4) == 0 ? -1f : 1f)));
                if (z == 0) mb = new Bounds(corner, Vector3.zero); else mb.Encapsulate(corner);
                if (!set) { bounds = new Bounds(corner, Vector3.zero); set = true; }
                else bounds.Encapsulate(corner);
            }
            meshes.Add((r, m, mb));
        }
        // No renderer with a mesh: nothing to measure.
        if (!set) return null;
        // The longest side of the combined box; on ties x wins over y, and y over z.
        int first = bounds.size.x >= bounds.size.y && bounds.size.x >= bounds.size.z ? 0
                  : bounds.size.y >= bounds.size.z ? 1 : 2;
        int i0 = (first + 1) % 3, i1 = (first + 2) % 3;
        // The longer of the two remaining sides is the blade's; on a tie the axis after first is
        // kept.
        if (bounds.size[i1] > bounds.size[i0]) i0 = i1;
        // The blade points to whichever side the box reaches further from the holder's origin.
        // With min -0.1 and max 0.3 it is the positive side.
        var blade = Axis(i0) * (bounds.max[i0] >= -bounds.min[i0] ? 1f : -1f);

        Renderer main = null; Mesh mainMesh = null; float spread = -1f;
        foreach (var (r, m, mb) in meshes)
        {
            var s = mb.size[first];
            // The mesh spanning most of the longest side is the main one. Spans within 0.01 count
            // as equal, and the mesh with more vertices wins. Spread starts at -1, so the first
            // mesh is always taken.
            if (s > spread + 0.01f || (Mathf.Abs(s - spread) <= 0.01f && mainMesh != null && m.vertexCount > mainMesh.vertexCount))
            {
                spread = s; main = r; mainMesh = m;
            }
        }
        // main is never null here: set being true means at least one mesh was added.
        ShaftLine(holder, main, mainMesh, Axis(first), out var head0, out var near, out var buttAt, out var headAt, out var how);
        return new Shape
        {
            Head = head0,
            Blade = blade,
            Near = near,
            ButtAt = buttAt,
            HeadAt = headAt,
            How = how,
            Axis = first,
            Off = Vector3.Angle(head0, Axis(first) * Mathf.Sign(Vector3.Dot(head0, Axis(first)))),
            Size = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z))
        };
    }

    // The handle's line through the given mesh: starting from the given axis, the line
    // through the centres of the vertices at its two ends, refined a few times. A mesh
    // whose vertices can't be read uses its own box's long side instead. The head is the
    // end that runs further from the line's origin.
    private static void ShaftLine(Transform holder, Renderer main, Mesh mesh, Vector3 first, out Vector3 head, out Vector3 near, out float buttAt, out float headAt, out string how)
    {
        // into the holder's own frame
        var m2h = holder.worldToLocalMatrix * main.transform.localToWorldMatrix;
        var axis = first;
        float lo = 0f, hi = 0f;
        Vector3[] vertices = null;
        // Reading vertices can fail even on a mesh marked readable; a failure falls back to the
        // box below.
        if (mesh.isReadable) try { vertices = mesh.vertices; } catch (Exception) { vertices = null; }
        // Fewer than 8 vertices give too few points at each end, so the box is used instead.
        if (vertices != null && vertices.Length >= 8)
        {
            for (int z = 0; z < vertices.Length; z++) vertices[z] = m2h.MultiplyPoint3x4(vertices[z]);
            Vector3 lowC = Vector3.zero, highC = Vector3.zero;
            // Each pass averages the vertices in the end bands and re-aims the line through the
            // two averages. Three passes let a head that leans off the box axis settle onto the
            // handle.
            for (int pass = 0; pass < 3; pass++)
            {
                lo = float.MaxValue; hi = float.MinValue;
                foreach (var v in vertices) { var d = Vector3.Dot(v, axis); lo = Mathf.Min(lo, d); hi = Mathf.Max(hi, d); }
                // Each end band is 8% of the span; a 1.0 m span gives bands of 0.08 m.
                float band = (hi - lo) * 0.08f;
                var lowSum = Vector3.zero; var highSum = Vector3.zero; int lowN = 0, highN = 0;
                foreach (var v in vertices)
                {
                    float d = Vector3.Dot(v, axis);
                    if (d <= lo + band) { lowSum += v; lowN++; }
                    else if (d >= hi - band) { highSum += v; highN++; }
                }
                // An empty band leaves the axis from the previous pass.
                if (lowN == 0 || highN == 0) break;
                lowC = lowSum / lowN; highC = highSum / highN;
                // Both end centres at one point give no direction, so the axis is kept.
                if ((highC - lowC).sqrMagnitude < 1e-6f) break;
                axis = (highC - lowC).normalized;
            }
            // The point of the line nearest the holder's origin. ButtAt and HeadAt are measured
            // from it.
            near = lowC - axis * Vector3.Dot(lowC, axis);
            lo = float.MaxValue; hi = float.MinValue;
            foreach (var v in vertices)
            {
                float d = Vector3.Dot(v - near, axis);
                lo = Mathf.Min(lo, d); hi = Mathf.Max(hi, d);
            }
            how = string.Format("its {0} vertices", vertices.Length);
        }
        else
        {
            // no vertices to read: the box's long side is the line and the box ends are the ends
            var b = mesh.bounds;
            int i = b.size.x >= b.size.y && b.size.x >= b.size.z ? 0 : b.size.y >= b.size.z ? 1 : 2;
            var loCorner = m2h.MultiplyPoint3x4(b.center - Axis(i) * b.extents[i]);
            var hiCorner = m2h.MultiplyPoint3x4(b.center + Axis(i) * b.extents[i]);
            axis = (hiCorner - loCorner).normalized;
            near = loCorner - axis * Vector3.Dot(loCorner, axis);
            lo = Vector3.Dot(loCorner - near, axis);
            hi = Vector3.Dot(hiCorner - near, axis);
            how = "its mesh's own box (the mesh is not readable)";
        }
        // The head is the end lying further along the line. lo -0.2 and hi 0.9 give head = axis,
        // ButtAt -0.2 and HeadAt 0.9. When the far end is on the negative side, both are flipped,
        // so ButtAt never exceeds HeadAt.
        if (hi >= -lo) { head = axis; buttAt = lo; headAt = hi; }
        else { head = -axis; buttAt = -hi; headAt = -lo; }
    }

    // the unit vector along axis i (0 x, 1 y, 2 z)
    private static Vector3 Axis(int i) => i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;

    private static Grip MeasureGrip(Transform root, SkinnedMeshRenderer smr, Transform[] all, string side)
    {
        // The first transform with this exact name, anywhere under the body.
        Transform Bone(string name) => all.FirstOrDefault(t => t.name == name);
        var forearm = Bone(side + "ForeArm");
        var hand = Bone(side + "Hand");
        var handIdx = Array.IndexOf(smr.bones, hand);
        var foreIdx = Array.IndexOf(smr.bones, forearm);
        // Both bones must be in the skin's own bone list, or there is no bind pose to read.
        if (forearm == null || hand == null || handIdx < 0 || foreIdx < 0) return null;
        // bind pose to root: the skin's own transform into the root's frame, then the
        // inverse bind pose of each bone
        var s2r = root.worldToLocalMatrix * smr.transform.localToWorldMatrix;
        // An inverse bind pose is the bone's pose at bind time in the mesh's space; its origin is
        // the bone's position.
        var handM = s2r * smr.sharedMesh.bindposes[handIdx].inverse;
        var foreM = s2r * smr.sharedMesh.bindposes[foreIdx].inverse;
        var pc = handM.MultiplyPoint3x4(Vector3.zero);
        var wrist = foreM.MultiplyPoint3x4(Vector3.zero);
        var along = (pc - wrist).normalized;
        // the thumb's side is forward off the line
        var thumb = Vector3.ProjectOnPlane(Vector3.forward, along).normalized;
        // Grip directions and Centre are stored in the hand's bind frame, so they follow the live
        // hand bone as it animates.
        var inv = handM.inverse;
        return new Grip
        {
            Hand = hand,
            Thumb = inv.MultiplyVector(thumb).normalized,
            Fingers = inv.MultiplyVector(along).normalized,
            Centre = inv.MultiplyPoint3x4(pc + along * GripAlong + thumb * GripIn)
        };
    }

    // Prop facts logged once per key.
    private static readonly HashSet<string> s_logged = new(StringComparer.Ordinal);
    private static void Once(string key, string line) { if (s_logged.Add(key)) Plugin.Log.LogInfo(line); }

    private readonly Grip _right;
    private readonly Grip _left;
    private readonly Shape _shape;
    private readonly float _along;
    private readonly Quaternion _holdRot;
    private readonly Vector3 _holdPos;

    private readonly bool _hangs;  // the head swings free below the grip
    private Vector3 _bob;   // where the head hangs, in world space
    private Vector3 _bobVel;
    private bool _bobSet;

    // the spring the hanging head follows
    private const float BobSpring = 160f;
    private const float BobDamping = 7f;

    // how far the off hand carries the head (0..1, in Follow)
    private float _trust;
    // which hand the head points toward: set while the hands are far apart in height, kept while they are level
    private bool _headToLeft = true; 
    
    // The hang: the head springs toward a point below the grip, at a distance set by the
    // handle's length, and the model is turned to point at it with the grip kept in the hand
    private void Hang()
    {
        // Nothing hangs while hidden or still nearly invisible.
        if (_holder == null || _shown < 0.02f || !_holder.gameObject.activeSelf) return;
        var hand = _right.Hand.TransformPoint(_right.Centre);
        // The head hangs at 55% of the handle's head length, never less than 0.08; HeadAt 1.0
        // gives 0.55 m.
        float drop = Mathf.Max(0.08f, _shape.HeadAt * 0.55f);
        var rest = hand + Vector3.down * drop; // where the head rests when still

        // the spring, reset when it has fallen too far behind
        if (!_bobSet || (_bob - hand).sqrMagnitude > 4f) { _bob = rest; _bobVel = Vector3.zero; _bobSet = true; }
        // The step is capped at 0.04 s so one long frame cannot throw the spring off.
        float dt = Mathf.Min(Time.deltaTime, 0.04f);
        // Stiffness 160 with damping 7 gives a damping ratio of about 7 / (2 * sqrt 160) ≈ 0.28,
        // so the head swings a few times before settling.
        _bobVel += ((rest - _bob) * BobSpring - _bobVel * BobDamping) * dt;
        _bob += _bobVel * dt;

        // where the head hangs, on that distance from the hand
        var want = _bob - hand;
        want = want.sqrMagnitude < 1e-8f ? Vector3.down : want.normalized;
        _bob = hand + want * drop; // kept on the distance, however far the hand moved

        // turn the head toward it, then put the grip back in the hand
        var head = _holder.TransformDirection(_shape.Head).normalized;
        // The turn comes first because it swings the grip point about the holder's pivot; the move
        // after it puts the grip back in the hand.
        _holder.rotation = Quaternion.FromToRotation(head, want) * _holder.rotation;
        _holder.position += hand - _holder.TransformPoint(_shape.Near + _shape.Head * _along);
    }

    private const float TwoHandMin = 0.15f;   // below this spacing of the hands there is no carry
    private const float TwoHandBlend = 0.12f; // the spacing over which the carry ramps up; also the height gap that picks the head's hand

    // Call each frame after the pose: a hanging prop hangs; a two-handed one turns its head
    // toward one hand along the line between the hands, more so the further apart they are
    internal void Follow()
    {
        if (_hangs) { Hang(); return; }
        if (_left == null || _holder == null || _shown < 0.02f || !_holder.gameObject.activeSelf) return;
        // back to the base hold first, so the turn does not build on the last frame's
        _holder.localRotation = _holdRot;
        _holder.localPosition = _holdPos;
        var pr = _right.Hand.TransformPoint(_right.Centre);
        var pl = _left.Hand.TransformPoint(_left.Centre);
        float hands = (pl - pr).magnitude;
        // No carry below 0.15 apart and full carry from 0.27; hands 0.21 apart give 0.5.
        _trust = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(TwoHandMin, TwoHandMin + TwoHandBlend, hands));
        if (_trust <= 0.001f) return;
        var s = _holder.TransformDirection(_shape.Head).normalized; // where the head points now
        var line = pl - pr;                            // the hands' own line, right to left
        // The head's side changes only when the hands differ in height by more than 0.12, so a
        // level pair does not flip it back and forth. The head goes toward the lower hand.
        if (Mathf.Abs(line.y) > TwoHandBlend) _headToLeft = line.y < 0;
        var toward = (_headToLeft ? line : -line).normalized;
        var want = Vector3.Slerp(s, toward, _trust).normalized;
        _holder.rotation = Quaternion.FromToRotation(s, want) * _holder.rotation;
        // the grip point moves toward the hand away from the head, by the carry
        var t = _headToLeft ? pr : pl;
        var along = Vector3.Lerp(pr, t, _trust);
        var tip = _holder.TransformPoint(_shape.Near + _shape.Head * _along);
        _holder.position += along - tip;
    }

    // call each frame: `working` is true while the prop is meant to show in the hands
    internal void Tick(float dt, bool working)
    {
        if (_holder == null) return;
        _want = working;
        float target = _want ? 1f : 0f;
        // At its target the prop is left alone, so scale and active state are not touched every
        // frame.
        if (Mathf.Approximately(_shown, target)) return;

        // Full growth takes 0.18 s; at dt 0.02 each frame moves about 0.11.
        _shown = Mathf.MoveTowards(_shown, target, dt / PopSeconds);
        // Near zero it snaps to 0 and the holder is switched off, so a shrunk prop does not linger
        // as an invisible object.
        if (_shown <= 0.001f)
        {
            _shown = 0f;
            _holder.gameObject.SetActive(false);
            return;
        }
        if (!_holder.gameObject.activeSelf) _holder.gameObject.SetActive(true);

        _holder.localScale = _fullScale * Mathf.SmoothStep(0f, 1f, _shown);
    }
}
