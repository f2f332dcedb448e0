// Stand-in for UnityEngine's graphics and animation (Animator, clips, renderers, meshes, materials, textures, bundles, Playables): plain, keeping what is set, drawing nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4 }
    public enum ShadowCastingMode { On = 1 }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture }
}

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum HumanBodyBones { Neck = 9, Head }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default, sRGB = 2 }
    public enum MaterialGlobalIlluminationFlags { EmissiveIsBlack = 4 }

    public class ScriptableObject : Object { }

    public class Avatar : Object { public bool isHuman; }

    public class AnimationClip : Object { public float length; public bool isLooping; }

    public class AnimatorControllerParameter
    {
        public string name = "";
        public AnimatorControllerParameterType type;
    }

    // The host sets the clips and parameters a controller has (Unity reads them from the asset).
    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];
    }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        public Avatar avatar;
        public bool applyRootMotion, fireEvents = true, logWarnings = true;
        public AnimatorCullingMode cullingMode;
        Dictionary<int, object> m_values = new Dictionary<int, object>();
        Dictionary<HumanBodyBones, Transform> m_bones = new Dictionary<HumanBodyBones, Transform>();

        public static int StringToHash(string name)
        {
            unchecked { uint h = 2166136261; foreach (char c in name ?? "") h = (h ^ c) * 16777619; return (int)h; }
        }
        public bool isHuman => avatar != null && avatar.isHuman;
        public AnimatorControllerParameter[] parameters => runtimeAnimatorController?.parameters ?? new AnimatorControllerParameter[0];
        public Transform GetBoneTransform(HumanBodyBones b) => isHuman && m_bones.TryGetValue(b, out var t) ? t : null;
        /// <summary>
        /// Unity's Animator has no such setter and takes bones from the humanoid avatar; here a
        /// bone never set gives null.
        /// </summary>
        public void SetBoneTransform(HumanBodyBones b, Transform t) { m_bones[b] = t; }

        /// <summary>
        /// Stores any name without checking the controller's parameters, unlike Unity, which logs a
        /// warning for a parameter the controller lacks.
        /// </summary>
        public void SetBool(string n, bool v) => m_values[StringToHash(n)] = v;
        public void SetTrigger(string n) => m_values[StringToHash(n)] = true;
    }

    public class Renderer : Component
    {
        public bool enabled = true, receiveShadows = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        Material[] m_materials = new Material[0];
        public Material sharedMaterial { get => m_materials.Length > 0 ? m_materials[0] : null; set { if (m_materials.Length == 0) m_materials = new Material[1]; m_materials[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = (Material[])(value ?? new Material[0]).Clone(); }
        /// <summary>
        /// Always false in this stub, unlike Unity, where a renderer seen by a camera gives true.
        /// </summary>
        public bool isVisible => false;
    }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public bool updateWhenOffscreen;
        // Bakes the mesh as it is: no skinning runs here, so the posed vertices are the mesh's own.
        public void BakeMesh(Mesh mesh)
        {
            mesh.vertices = sharedMesh != null ? sharedMesh.vertices : new Vector3[0];
        }
    }
    public class MeshFilter : Component { public Mesh sharedMesh; }
    public class ParticleSystemRenderer : Renderer { }
    public class TrailRenderer : Renderer { }
    public class LineRenderer : Renderer { }
    public class LODGroup : Component { public bool enabled = true; }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        /// <summary>
        /// Both arguments are ignored here, unlike Unity, which can also stop child systems and
        /// clear live particles.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) { isPlaying = false; }
    }

    public class Mesh : Object
    {
        Vector3[] m_vertices = new Vector3[0];
        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set { m_vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); RecalculateBounds(); } }
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        public Bounds bounds;
        public bool isReadable = true;
        public int vertexCount => m_vertices.Length;
        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Every shader reports no properties in this stub, so the two calls below always throw,
        /// unlike Unity, which lists the shader's declared properties.
        /// </summary>
        public int GetPropertyCount() => 0;
        public string GetPropertyName(int i) => throw new ArgumentOutOfRangeException(nameof(i));
        public ShaderPropertyType GetPropertyType(int i) => throw new ArgumentOutOfRangeException(nameof(i));
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> m_props = new Dictionary<string, object>();
        readonly HashSet<string> m_keywords = new HashSet<string>();
        public Shader shader;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags;
        public Material(Material source)
        {
            shader = source.shader; name = source.name; globalIlluminationFlags = source.globalIlluminationFlags;
            foreach (var kv in source.m_props) m_props[kv.Key] = kv.Value;
            m_keywords.UnionWith(source.m_keywords);
        }
        public bool HasProperty(string n) => m_props.ContainsKey(n);
        T Get<T>(string n) => m_props.TryGetValue(n, out var v) && v is T t ? t : default;
        public void SetFloat(string n, float v) => m_props[n] = v;
        public float GetFloat(string n) => Get<float>(n);
        public void SetColor(string n, Color c) => m_props[n] = c;
        public Color GetColor(string n) => Get<Color>(n);
        /// <summary>
        /// Only a stored Vector4 is returned and nothing here stores one, so a value set with
        /// SetColor reads back as zero, unlike Unity, which returns a color as a vector.
        /// </summary>
        public Vector4 GetVector(string n) => Get<Vector4>(n);
        public void SetTexture(string n, Texture t) => m_props[n] = t;
        public Texture GetTexture(string n) => Get<Texture>(n);
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public void EnableKeyword(string k) => m_keywords.Add(k);
        public void DisableKeyword(string k) => m_keywords.Remove(k);
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public class Texture2D : Texture
    {
        Color[] m_pixels;
        public TextureFormat format;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height; this.format = format;
            m_pixels = new Color[Math.Max(0, width * height)];
        }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) m_pixels[y * width + x] = c; }
        public Color GetPixel(int x, int y) => x >= 0 && y >= 0 && x < width && y < height ? m_pixels[y * width + x] : default;
        public Color32[] GetPixels32() => m_pixels.Select(c => (Color32)c).ToArray();
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        // Reads the active render texture's pixels: nothing is ever drawn, so what a render texture holds is what it was given.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture rt = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, rt != null ? rt.Pixel((int)source.x + x, (int)source.y + y) : default);
        }
    }

    public class RenderTexture : Texture
    {
        internal Texture2D m_content;
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Always a new texture, and ReleaseTemporary does nothing, unlike Unity's reused pool;
        /// depth, format and readWrite are ignored.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
            => new RenderTexture(width, height, depth);
        public static void ReleaseTemporary(RenderTexture rt) { }
        internal Color Pixel(int x, int y)
        {
            if (m_content == null || width == 0 || height == 0) return default;
            return m_content.GetPixel(x * m_content.width / width, y * m_content.height / height);
        }
    }

    public static class Graphics
    {
        // Copies the source's pixels into the target (no shader runs here).
        public static void Blit(Texture source, RenderTexture dest) { if (dest != null) dest.m_content = source as Texture2D ?? (source as RenderTexture)?.m_content; }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; set; }
        public Rect textureRect { get; set; }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Always Null, which Unity reports only when running with no graphics device.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
    }

    // No bundle can be read here: Unity's bundle format has no stand-in, so loading one gives null.
    public class AssetBundle : Object
    {
        public static AssetBundle LoadFromStream(Stream stream) => null;
        public string[] GetAllAssetNames() => new string[0];
        public T LoadAsset<T>(string name) where T : Object => null;
        public T[] LoadAllAssets<T>() where T : Object => new T[0];
    }
}
