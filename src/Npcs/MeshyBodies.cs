using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeonsPeasants.Npcs
{
    /// <summary>
    /// Puts a Meshy body, loaded from the embedded bundle, under an NPC's root in place of its donor mesh.
    /// The body is dressed in a copy of the donor's material, turned to face the NPC's forward, lifted so
    /// its lowest vertex meets the ground, and animated by a <see cref="MeshyBody"/> component.
    /// </summary>
    internal sealed class MeshyBodies : INpcBodyProvider
    {
        /// <summary>
        /// The embedded resource must carry exactly this name, or Load finds no stream and the
        /// placeholder bodies stay.
        /// </summary>
        internal const string BundleResource = "peonspeasants-bodies.bundle";

        /// <summary>Name of the body's object under the host's root.</summary>
        internal const string ChildName = "PeonsBody";

        /// <summary>
        /// Load tries the bundle only once. After a failure it keeps returning false without
        /// reading the resource again.
        /// </summary>
        private static bool s_tried;
        private static AssetBundle s_bundle;

        /// <summary>Not assigned outside Load; kept so the stream a bundle is built from is not closed under it.</summary>
        private static Stream s_stream;

        private static int s_attached;

        private static readonly HashSet<string> s_available = new HashSet<string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, GameObject> s_prefabs = new Dictionary<string, GameObject>();
        private static readonly Dictionary<string, bool> s_humanoid = new Dictionary<string, bool>();
        private static readonly Dictionary<string, Texture2D> s_textures = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, AnimationClip> s_clips = new Dictionary<string, AnimationClip>();
        private static readonly Dictionary<string, Material> s_materials = new Dictionary<string, Material>();

        /// <summary>A body's tools, one model per worn tool name. A tool the bundle has no model for is not listed.</summary>
        private static readonly HashSet<string> s_props = new HashSet<string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, GameObject> s_propPrefabs = new Dictionary<string, GameObject>(StringComparer.Ordinal);

        internal static AnimationClip Clip(string name)
            => name != null && s_clips.TryGetValue(name, out var c) ? c : null;

        /// <summary>
        /// One body's clip: the body's own copy first, then, for a humanoid, the shared one, otherwise the
        /// clip by its plain name.
        /// </summary>
        internal static AnimationClip Clip(string asset, string name)
        {
            if (name == null)
                return null;
            // Keys take the form "asset.name" for a body's own clip and "h.name" for the shared
            // one. For example, asset "smith" with name "Walk" tries "smith.Walk", then "h.Walk"
            // for a humanoid, and otherwise "Walk". A humanoid never falls back to the plain name.
            if (asset != null && s_clips.TryGetValue(asset + "." + name, out var own))
                return own;
            // IsHumanoid is false until Prefab has loaded the asset, so before that this goes
            // straight to the plain name.
            if (asset != null && IsHumanoid(asset))
                return s_clips.TryGetValue(SharedPrefix + name, out var shared) ? shared : null;
            return s_clips.TryGetValue(name, out var c) ? c : null;
        }

        private const string SharedPrefix = "h.";

        private static Dictionary<string, AnimationClip> s_valheimClips;

        /// <summary>
        /// Valheim's own motions, out of the Player's animator controller, collected on first use.
        /// </summary>
        internal static AnimationClip ValheimClip(string name)
        {
            // The dictionary is built once. Whatever the Player's controller holds at the first
            // call is all that later calls see.
            if (s_valheimClips == null)
            {
                s_valheimClips = new Dictionary<string, AnimationClip>(StringComparer.Ordinal);
                var player = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
                var anim = player != null ? player.GetComponentInChildren<Animator>(true) : null;
                if (anim != null && anim.runtimeAnimatorController != null)
                    foreach (var c in anim.runtimeAnimatorController.animationClips)
                        if (c != null && !s_valheimClips.ContainsKey(c.name))
                            s_valheimClips[c.name] = c;
                Plugin.Log.LogInfo($"[npcs] Valheim's own motions for the bodies: {s_valheimClips.Count} clips in the Player's controller");
            }

            return name != null && s_valheimClips.TryGetValue(name, out var clip) ? clip : null;
        }

        /// <summary>Does this build carry a model for this body?</summary>
        internal static bool Has(string asset) => Load() && s_available.Contains(asset);

        internal enum MotionSource
        {
            Meshy,
            Valheim
        }

        /// <summary>Where a body's motions come from by default: the Meshy body's own clips, or Valheim's.</summary>
        internal static MotionSource DefaultMotion = MotionSource.Valheim;

        /// <summary>What has been put on, for the diagnostics line: body -> how many NPCs wear it.</summary>
        private static readonly Dictionary<string, int> s_worn = new Dictionary<string, int>();

        /// <summary>
        /// Entries are ordered by name so the line reads the same from run to run.
        /// </summary>
        internal static string Summary()
            => s_worn.Count == 0
                ? "no Meshy bodies worn yet"
                : string.Join(", ", s_worn.OrderBy(k => k.Key, StringComparer.Ordinal)
                    .Select(k => $"{k.Key} {k.Value}"));

        public bool Handles(string bodyId) => BodyChoice.Handles(bodyId);

        public bool Attach(NpcBodyHost host)
        {
            // Skinned meshes do not exist on the null graphics device: decline quietly there.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null || !PeonsConfig.NpcMeshyBodies.Value)
                return false;

            // Handles is checked first, so the bundle is opened only for bodies this provider
            // deals with.
            if (!BodyChoice.Handles(host.BodyId) || !Load())
                return false;
            var id = host.Id;
            var asset = BodyChoice.Choose(host.BodyId, id, s_available.Contains);
            var prefab = asset != null ? Prefab(asset) : null;
            if (prefab == null)
                return false;

            var root = host.Root;
            var prior = root.Find(ChildName);
            // A body that already has a MeshyBody counts as attached, which makes repeat calls
            // harmless. Anything else under this name is destroyed, and because Destroy is
            // deferred it still exists for the rest of this frame.
            if (prior != null)
            {
                if (prior.GetComponent<MeshyBody>() != null)
                    return true;
                UnityEngine.Object.Destroy(prior.gameObject);
            }

            var go = UnityEngine.Object.Instantiate(prefab);
            go.name = ChildName;
            // Passing false keeps the prefab's local values, and the next two lines then zero them
            // against root.
            go.transform.SetParent(root, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;

            // Turned before the body is measured (the lift reads the posed mesh), by however much its bind
            // pose is off the NPC's facing plus the configured turn.
            var turn = FacingTurn(root, go, asset) + PeonsConfig.NpcBodyTurn.Value;
            go.transform.localRotation = Quaternion.Euler(0f, turn, 0f);

            // The body takes the NPC's layer, every child with it.
            go.layer = root.gameObject.layer;
            // The true argument also reaches inactive children, so objects switched on later carry
            // the NPC's layer.
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = root.gameObject.layer;

            // Strays off and material swapped before the lift is measured.
            var strays = Dress(go, asset, root);

            // Measured in the NPC's own space off the lowest posed vertex, so the soles reach the ground.
            var lift = MeasureLift(root, go);
            go.transform.localPosition = new Vector3(0f, lift, 0f);

            host.HideDonor(go.transform);

            var proxy = go.AddComponent<MeshyBody>();
            proxy.Bind(host, asset);
            // A first wearing of an asset finds nothing, which leaves n at 0.
            s_worn[asset] = (s_worn.TryGetValue(asset, out var n) ? n : 0) + 1;
            // n is the count from before this attach, so the first NPC to wear each asset is
            // logged. s_attached is raised only after this check, so the 25th, 50th and later
            // attaches are logged as well.
            if (PeonsConfig.NpcDiagnostics.Value && (n == 0 || s_attached % 25 == 24))
            {
                var named = string.IsNullOrEmpty(id) ? "no id" : id;
                Plugin.Log.LogInfo($"[npcs] Meshy body {asset} on {root.name} ({host.BodyId}, {named}): "
                    + $"lifted {lift:0.###} m, turned {turn:0} deg, "
                    + $"{strays} stray renderer(s) off, {proxy.ClipsBound} clip(s) bound "
                    + $"({(IsHumanoid(asset) ? "Humanoid" : "Generic")}); worn so far: {Summary()}");
            }

            s_attached++;
            return true;
        }

        internal static bool IsHumanoid(string asset)
            => asset != null && s_humanoid.TryGetValue(asset, out var h) && h;

        private static GameObject Prefab(string asset)
        {
            if (s_prefabs.TryGetValue(asset, out var cached))
                return cached;
            var go = s_available.Contains(asset) ? s_bundle.LoadAsset<GameObject>(asset) : null;
            if (go == null)
                Plugin.Log.LogWarning($"[npcs] {BundleResource} has no body '{asset}'");
            // A missing body is cached as null, so its warning is written only once.
            s_prefabs[asset] = go;
            if (go != null)
            {
                var a = go.GetComponentInChildren<Animator>(true);
                // This is the only place s_humanoid is filled, so it holds an entry only for
                // prefabs that were loaded.
                s_humanoid[asset] = a != null && a.isHuman;
            }
            return go;
        }

        /// <summary>A texture from the bundle by name, cached. Null when there is no such image.</summary>
        private static Texture2D Tex(string name)
        {
            if (s_textures.TryGetValue(name, out var cached))
                return cached;
            var tex = s_bundle != null ? s_bundle.LoadAsset<Texture2D>(name) : null;
            // Null is cached too, so a missing image is looked up in the bundle only once.
            s_textures[name] = tex;
            return tex;
        }

        // ---- facing -----------------------------------------------------------------------------------

        private static readonly HashSet<string> s_facingLogged = new HashSet<string>();

        /// <summary>
        /// Degrees to add to the NPC's rotation so the body's front meets the NPC's.
        ///
        /// The front is read from the bind pose of the largest skinned mesh: the line between the hips (or
        /// the shoulders) gives the body's facing, and a head front bone, where there is one, decides which
        /// way along it the face points.
        /// </summary>
        private static float FacingTurn(Transform root, GameObject go, string asset)
        {
            // Bound indexes bones and bindposes with the same index, so only meshes whose arrays
            // match in length are used. The one with the most vertices is taken as the main body
            // rather than an accessory.
            var smr = go.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Where(r => r != null && r.sharedMesh != null && r.bones != null
                            && r.bones.Length > 0 && r.sharedMesh.bindposes.Length == r.bones.Length)
                .OrderByDescending(r => r.sharedMesh.vertexCount)
                .FirstOrDefault();
            if (smr == null)
            {
                // s_facingLogged is shared by every message here, so only the first facing message
                // for each asset is ever written.
                if (s_facingLogged.Add(asset))
                    Plugin.Log.LogWarning($"[npcs] Meshy body {asset}: no skinned mesh with a bind pose, so its facing is not measured (Body Turn alone)");
                return 0f;
            }

            // Where a bone stands in the bind pose, in the NPC's own space.
            var bones = smr.bones;
            var binds = smr.sharedMesh.bindposes;
            Vector3? Bound(string name)
            {
                var i = Array.FindIndex(bones, p => p != null && p.name == name);
                if (i < 0)
                    return null;
                // The bind pose inverse maps the origin to the bone's position in mesh space.
                // TransformPoint takes that to world space, and InverseTransformPoint brings it
                // into the NPC's own space.
                return root.InverseTransformPoint(smr.transform.TransformPoint(binds[i].inverse.MultiplyPoint3x4(Vector3.zero)));
            }
            if ((Bound("LeftUpLeg") ?? Bound("LeftArm")) is not Vector3 left || (Bound("RightUpLeg") ?? Bound("RightArm")) is not Vector3 right)
            {
                if (s_facingLogged.Add(asset))
                    Plugin.Log.LogWarning($"[npcs] Meshy body {asset}: no left and right hip or shoulder bones, so its facing is not measured (Body Turn alone)");
                return 0f;
            }

            // Right-to-left crossed with up is the body's forward. For example, left (-0.1,0,0)
            // and right (0.1,0,0) give (0.2,0,0) × (0,1,0) = (0,0,0.2), so it faces +Z.
            var forward = Vector3.Cross(right - left, Vector3.up);
            forward.y = 0f;
            // When the two sides stand at the same spot in the ground plane, no direction can be
            // read, so no turn is measured and this case is not logged.
            if (forward.sqrMagnitude < 1e-8f)
                return 0f;
            forward.Normalize();

            // The head's front, where the rig has one, flips the reading when it points the other way.
            var head = Bound("Head");
            var front = Bound("headfront");
            var note = "";
            if (head != null && front != null)
            {
                var faces = front.Value - head.Value;
                faces.y = 0f;
                if (faces.sqrMagnitude > 1e-8f)
                {
                    var agree = Vector3.Dot(faces.normalized, forward);
                    note = $"; the head's front agrees {agree:0.00}";
                    // The reading flips only on clear disagreement, more than 120 deg apart, so a
                    // slightly tilted head front never reverses it.
                    if (agree < -0.5f)
                        forward = -forward;
                }
            }

            // root forward is +Z; a yaw of -atan2(x, z) turns the body's forward onto it.
            var turn = -Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
            if (s_facingLogged.Add(asset))
                Plugin.Log.LogInfo($"[npcs] Meshy body {asset}: faces {-turn:0} deg from its NPC's forward in its bind pose, so it is turned {turn:0} deg{note}");
            return turn;
        }

        private static bool Load()
        {
            if (s_bundle != null)
                return true;
            if (s_tried)
                return false;
            s_tried = true;
            try
            {
                var stream = typeof(Plugin).Assembly.GetManifestResourceStream(BundleResource);
                if (stream == null)
                {
                    Plugin.Log.LogInfo($"[npcs] this build carries no {BundleResource}: the placeholder bodies stay");
                    return false;
                }

                s_bundle = AssetBundle.LoadFromStream(stream);
                if (s_bundle == null)
                {
                    // The stream is kept in s_stream only when the bundle opened. On failure it is
                    // released here.
                    stream.Dispose();
                    Plugin.Log.LogError($"[npcs] the embedded {BundleResource} could not be opened: the placeholder bodies stay");
                    return false;
                }
                s_stream = stream;

                foreach (var file in s_bundle.GetAllAssetNames())
                    if (file.EndsWith(".fbx", StringComparison.OrdinalIgnoreCase))
                    {
                        // Tools are prefixed "prop_" so a tool and a body can never share a key.
                        var model = Path.GetFileNameWithoutExtension(file);
                        // For example, "prop_axe.fbx" lists the tool "axe" and "smith.fbx" lists
                        // the body "smith". Only .fbx files count as models.
                        if (model.StartsWith("prop_", StringComparison.OrdinalIgnoreCase))
                            s_props.Add(model.Substring("prop_".Length));
                        else
                            s_available.Add(model);
                    }
                foreach (var clip in s_bundle.LoadAllAssets<AnimationClip>())
                    if (clip != null && !clip.name.StartsWith("__preview", StringComparison.Ordinal))
                        s_clips[clip.name] = clip;
                var shared = s_clips.Keys.Count(k => k.StartsWith(SharedPrefix, StringComparison.Ordinal));
                Plugin.Log.LogInfo($"[npcs] {BundleResource}: {s_available.Count} body(ies) ({string.Join(", ", s_available.OrderBy(k => k, StringComparer.Ordinal))}), "
                    + $"{s_clips.Count} clip(s) of which {shared} shared, {s_props.Count} tool model(s) ({string.Join(", ", s_props.OrderBy(k => k, StringComparer.Ordinal))})");
                return s_available.Count > 0;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[npcs] {BundleResource}: {ex}");
                return false;
            }
        }

        /// <summary>
        /// One tool model, shared by every NPC carrying that tool. Null when this build has no model for it.
        /// </summary>
        internal static GameObject PropPrefab(string own)
        {
            if (own == null || !Load())
                return null;
            if (s_propPrefabs.TryGetValue(own, out var go))
                return go;
            // "prop_" is put back on here because Load stripped it from the listed name. A missing
            // model is cached as null, so it is looked up only once.
            go = s_props.Contains(own) ? s_bundle.LoadAsset<GameObject>("prop_" + own) : null;
            s_propPrefabs[own] = go;
            return go;
        }

        /// <summary>
        /// The material a tool is dressed in: a copy of the body's own, with the donor maps cleared, the
        /// tool's palette as albedo, no normal map, no glow and little gloss. Cached per tool.
        /// </summary>
        internal static Material PropMaterial(string own, Material body)
        {
            // The "prop|" prefix keeps tool entries apart from body entries, which are keyed
            // "asset|shader".
            var key = "prop|" + own;
            // A destroyed Material compares equal to null, so a destroyed cache entry is rebuilt
            // instead of being returned.
            if (s_materials.TryGetValue(key, out var cached) && cached != null)
                return cached;
            // A null body returns null and nothing is cached, so a later call with a material can
            // still build the copy.
            if (body == null)
                return null;

            var m = new Material(body) { name = "Peons prop " + own };
            foreach (var map in DonorMapsToClear)
                if (m.HasProperty(map))
                    m.SetTexture(map, null);
            var albedo = Tex("prop_" + own + "_albedo");
            if (albedo != null)
            {
                if (m.HasProperty("_MainTex"))
                    m.SetTexture("_MainTex", albedo);
                else
                    m.mainTexture = albedo;
            }
            if (m.HasProperty("_BumpMap"))
                m.SetTexture("_BumpMap", null);
            m.DisableKeyword("_NORMALMAP");
            foreach (var prop in DonorGlow)
                if (m.HasProperty(prop))
                    m.SetColor(prop, Color.black);
            if (m.HasProperty("_Metallic"))
                m.SetFloat("_Metallic", 0f);
            if (m.HasProperty("_MetalGloss"))
                m.SetFloat("_MetalGloss", 0f);
            // Tools always get PropGloss. A body's gloss below is only ever lowered to ClothGloss
            // and never raised.
            foreach (var prop in new[] { "_Glossiness", "_Smoothness", "_GlossMapScale" })
                if (m.HasProperty(prop))
                    m.SetFloat(prop, PropGloss);
            m.DisableKeyword("_EMISSION");
            // EmissiveIsBlack together with the cleared glow colours keeps the copy from adding
            // light to global illumination.
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
            s_materials[key] = m;
            Plugin.Log.LogInfo($"[npcs] tool {own} dressed in a copy of the body's material (shader {(m.shader != null ? m.shader.name : "?")}), " +
                $"palette {(albedo == null ? "missing" : $"{albedo.width}x{albedo.height}")}");
            return m;
        }

        // A little sheen so the palette reads as fabric in the light, none of the mirror the stock shader offers.
        private const float ClothGloss = 0.12f;
        private const float PropGloss = 0.12f;

        private static Material MaterialFor(string asset, Transform root, Transform ours)
        {
            Material donor = null;
            // The new body is already under root at this point, so its own skinned meshes are
            // excluded. The first other skinned renderer with a material is taken as the donor.
            foreach (var sp in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (sp != null && !sp.transform.IsChildOf(ours) && sp.sharedMaterial != null)
                {
                    donor = sp.sharedMaterial;
                    break;
                }
            }
            return Dressed(asset, donor);
        }

        // The donor's own maps are cleared before a palette goes on.
        private static readonly string[] DonorMapsToClear = { "_BumpMap", "_SkinBumpMap", "_MetallicGlossMap", "_EmissionMap", "_ChestTex", "_LegsTex", "_MaskTex" };
        private static readonly string[] DonorGlow = { "_EmissionColor", "_EmissiveColor", "_GlowColor" };

        private static readonly HashSet<string> s_dumped = new HashSet<string>();
        private static readonly HashSet<string> s_dressedDumped = new HashSet<string>();

        /// <summary>Every float, color, vector and texture on a material, for the diagnostics.</summary>
        private static string Dump(Material m)
        {
            var sb = new StringBuilder();
            var shader = m.shader;
            for (var i = 0; i < shader.GetPropertyCount(); i++)
            {
                var name = shader.GetPropertyName(i);
                switch (shader.GetPropertyType(i))
                {
                    // Property types not listed here are left out of the dump.
                    case ShaderPropertyType.Float or ShaderPropertyType.Range:
                        sb.Append($"{name}={m.GetFloat(name):0.###} ");
                        break;
                    case ShaderPropertyType.Color:
                        sb.Append($"{name}={m.GetColor(name)} ");
                        break;
                    case ShaderPropertyType.Vector:
                        sb.Append($"{name}={m.GetVector(name)} ");
                        break;
                    case ShaderPropertyType.Texture:
                        var tex = m.GetTexture(name);
                        sb.Append($"{name}={(tex != null ? tex.name : "-")} ");
                        break;
                }
            }
            return sb.ToString().TrimEnd();
        }

        private static string AlbedoStats(Texture t)
        {
            if (t == null)
                return "none";
            // The texture is blitted into a 256x256 readable target, so a texture the CPU cannot
            // read can still be measured at a fixed size.
            var rt = RenderTexture.GetTemporary(256, 256, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var prev = RenderTexture.active;
            Texture2D read = null;
            try
            {
                Graphics.Blit(t, rt);
                RenderTexture.active = rt;
                read = new Texture2D(256, 256, TextureFormat.RGB24, false);
                read.ReadPixels(new Rect(0, 0, 256, 256), 0, 0);
                var px = read.GetPixels32();
                double sum = 0;
                var over = 0;
                var peak = 0f;
                foreach (var c in px)
                {
                    // These are Rec. 709 luminance weights. White (255,255,255) gives 1.00 and
                    // pure green (0,255,0) gives 0.72.
                    var l = (0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b) / 255f;
                    sum += l;
                    if (l > 0.8f)
                        over++;
                    if (l > peak)
                        peak = l;
                }
                return $"mean luminance {sum / px.Length:0.000}, {100.0 * over / px.Length:0}% above 0.80, brightest {peak:0.00}";
            }
            catch (Exception e)
            {
                return $"not measured: {e.Message}";
            }
            finally
            {
                // The previous target is restored and the temporary one released even when reading
                // throws.
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                if (read != null)
                    UnityEngine.Object.Destroy(read);
            }
        }

        /// <summary>
        /// The material the body is dressed in: a clone of the donor's, since the donor's material is shared,
        /// with the body's albedo and normal map, no glow and at most a little gloss. Cached by asset and
        /// donor shader.
        /// </summary>
        private static Material Dressed(string asset, Material donor)
        {
            // The key includes the donor's shader name, so donors with different shaders each get
            // their own copy.
            var key = asset + "|" + (donor != null && donor.shader != null ? donor.shader.name : "");
            if (s_materials.TryGetValue(key, out var cached) && cached != null)
                return cached;
            if (donor == null)
                return null;

            var m = new Material(donor) { name = "Peons body " + asset };
            // The donor is dumped once per donor name and the dressed copy once per asset, so
            // diagnostics do not repeat for every NPC.
            if (PeonsConfig.NpcDiagnostics.Value && s_dumped.Add(donor.name))
                Plugin.Log.LogInfo($"[npcs] donor material '{donor.name}' ({donor.shader.name}) as made: {Dump(donor)}");
            foreach (var map in DonorMapsToClear)
                if (m.HasProperty(map))
                    m.SetTexture(map, null);
            var albedo = Tex(asset + "_albedo");
            if (albedo != null)
            {
                if (m.HasProperty("_MainTex"))
                    m.SetTexture("_MainTex", albedo);
                else
                    m.mainTexture = albedo;
            }
            var normal = Tex(asset + "_normal");
            // The normal map goes on only when the donor's shader has a _BumpMap slot. Without it
            // the keyword stays as the donor had it.
            if (normal != null && m.HasProperty("_BumpMap"))
            {
                m.SetTexture("_BumpMap", normal);
                m.EnableKeyword("_NORMALMAP");
            }
            // No glow or metal from the donor on these bodies.
            foreach (var prop in DonorGlow)
                if (m.HasProperty(prop))
                    m.SetColor(prop, Color.black);
            // Metallic is only lowered, never raised, so a donor already at 0 is left untouched.
            if (m.HasProperty("_Metallic") && m.GetFloat("_Metallic") > 0f)
                m.SetFloat("_Metallic", 0f);
            if (m.HasProperty("_MetalGloss"))
                m.SetFloat("_MetalGloss", 0f);
            foreach (var prop in new[] { "_Glossiness", "_Smoothness", "_GlossMapScale" })
                if (m.HasProperty(prop) && m.GetFloat(prop) > ClothGloss)
                    m.SetFloat(prop, ClothGloss);
            m.DisableKeyword("_EMISSION");
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
            s_materials[key] = m;
            Plugin.Log.LogInfo($"[npcs] body {asset} dressed in a copy of the donor's material '{donor.name}' (shader {(donor.shader != null ? donor.shader.name : "?")})" +
                             $", albedo {(albedo == null ? "missing" : $"{albedo.width}x{albedo.height}")}" +
                             $", normal {(normal != null ? "yes" : "no")}");
            if (PeonsConfig.NpcDiagnostics.Value && s_dressedDumped.Add(asset))
                Plugin.Log.LogInfo($"[npcs] body {asset}'s material as dressed: {Dump(m)}; its albedo: {AlbedoStats(albedo)}; the donor's own '{(donor.mainTexture != null ? donor.mainTexture.name : "-")}': {AlbedoStats(donor.mainTexture)}");
            return m;
        }

        /// <summary>
        /// Dresses every skinned mesh in the body's material and switches every other renderer off.
        /// Returns how many renderers were switched off.
        /// </summary>
        private static int Dress(GameObject go, string asset, Transform root)
            => Dress(go, MaterialFor(asset, root, go.transform));

        private static int Dress(GameObject go, Material dressed)
        {
            var stray = 0;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null)
                    continue;
                switch (r)
                {
                    case SkinnedMeshRenderer smr:
                        // The bounds follow the animated pose, so a body moved by its clips is not
                        // culled while it is still in view.
                        smr.updateWhenOffscreen = true;
                        smr.shadowCastingMode = ShadowCastingMode.On;
                        smr.receiveShadows = true;
                        if (dressed != null)
                        {
                            var shared = smr.sharedMaterials; // a copy: writing the index would write nothing
                            for (var i = 0; i < shared.Length; i++)
                                shared[i] = dressed;
                            smr.sharedMaterials = shared;
                        }
                        break;
                    default:
                        // Only renderers that were on are counted, so the returned number is what
                        // this call switched off.
                        if (r.enabled)
                        {
                            r.enabled = false;
                            stray++;
                        }
                        break;
                }
            }
            return stray;
        }

        /// <summary>
        /// Local Y in <paramref name="parent"/> that puts the mesh's lowest skinned vertex at ground level.
        /// 0 when the mesh cannot be measured or wants an absurd lift (a broken bake).
        /// </summary>
        private static float MeasureLift(Transform parent, GameObject go)
        {
            var low = Lowest(parent, go, out var any);
            if (!any)
                return 0f;
            var lift = -low;
            // For example, a lowest vertex at -0.9 gives a lift of 0.9. One at -4 would need a
            // lift of 4, which is above the 3 m limit, so it stands at 0.
            if (Mathf.Abs(lift) > 3f)
            {
                Plugin.Log.LogWarning($"[npcs] a body wants a {lift:0.###} m lift: a broken bake, so it stands at 0");
                return 0f;
            }
            return lift;
        }

        /// <summary>
        /// Lowest vertex Y of every enabled skinned mesh under <paramref name="go"/>, in
        /// <paramref name="parent"/>-local space: BakeMesh returns posed vertices in the renderer's local
        /// space, so each renderer's vertices are folded back through parent.worldToLocal * renderer.localToWorld.
        /// </summary>
        internal static float Lowest(Transform parent, GameObject go, out bool any)
        {
            any = false;
            var low = 0f;
            foreach (var smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr == null || !smr.enabled || smr.sharedMesh == null)
                    continue;
                // Each baked mesh is a new object and is destroyed whether or not baking succeeds.
                var baked = new Mesh();
                try
                {
                    smr.BakeMesh(baked);
                    // This matrix turns the renderer's local space into the parent's local space.
                    // Without it, each renderer's scale and offset would skew the lowest Y.
                    var toParent = parent.worldToLocalMatrix * smr.transform.localToWorldMatrix;
                    foreach (var v in baked.vertices)
                    {
                        var y = toParent.MultiplyPoint3x4(v).y;
                        // any guards the first vertex, so the starting 0 never counts as a real
                        // low point. any stays false when no enabled mesh could be baked, and the
                        // caller then stands the body at 0.
                        if (!any || y < low)
                        {
                            low = y;
                            any = true;
                        }
                    }
                }
                catch (Exception e)
                {
                    // A mesh Unity will not bake is skipped by the measurement.
                    Plugin.Log.LogWarning($"[npcs] BakeMesh failed on {smr.name}: {e.Message}");
                }
                finally
                {
                    UnityEngine.Object.Destroy(baked);
                }
            }
            return low;
        }
    }
}
