// Stand-in for the Unity engine's rendering side (UnityEngine, UnityEngine.Rendering): textures
// that keep their pixels, shaders, materials, renderers, lights and cameras that keep what is
// set, the immediate-mode GUI (which records what is drawn), render settings and asset bundles
// (this stand-in can read no bundle). Nothing is drawn to a screen.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }

    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, Transparent = 3000, Overlay = 4000 }

    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public enum LightType { Spot, Directional, Point }

    public enum LightShadows { None, Hard, Soft }

    public enum LineAlignment { View, TransformZ }

    public enum LineTextureMode { Stretch, Tile }

    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, ScrollWheel, Repaint, Layout }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public uint updateCount { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D s_white;
        private Color32[] _pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            Resize(width, height);
            this.format = format;
        }

        public TextureFormat format { get; }
        public bool isReadable { get; private set; } = true;

        public static Texture2D whiteTexture
        {
            get
            {
                if (s_white == null)
                {
                    s_white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    Color32[] white = new Color32[16];
                    for (int i = 0; i < white.Length; i++) white[i] = new Color32(255, 255, 255, 255);
                    s_white.SetPixels32(white);
                    s_white.Apply(false, true);
                }
                return s_white;
            }
        }

        internal void Resize(int newWidth, int newHeight)
        {
            width = newWidth;
            height = newHeight;
            _pixels = new Color32[newWidth * newHeight];
        }

        /// <summary>
        /// An x or y outside the texture here either throws or writes a pixel in another row,
        /// whereas Unity clamps or repeats the coordinate according to the wrap mode.
        /// </summary>
        public void SetPixel(int x, int y, Color color) { CheckReadable(); _pixels[y * width + x] = color; }
        public Color32[] GetPixels32() { CheckReadable(); return (Color32[])_pixels.Clone(); }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors.Length != _pixels.Length)
            {
                throw new UnityException("Texture2D.SetPixels32: size of data to be filled was larger than the texture.");
            }
            Array.Copy(colors, _pixels, colors.Length);
        }

        public void Apply() => Apply(true, false);

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            updateCount++;
            if (makeNoLongerReadable)
            {
                isReadable = false;
            }
        }

        private void CheckReadable()
        {
            if (!isReadable)
            {
                throw new UnityException("Texture '" + name + "' is not readable.");
            }
        }
    }

    /// <summary>Reads a PNG's size from its header and takes it as the texture's size.</summary>
    public static class ImageConversion
    {
        /// <summary>
        /// Only the width and height are taken from the PNG header, and the pixels are left zeroed;
        /// anything but a PNG gives false. Unity decodes PNG and JPG data into the texture's
        /// pixels.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (tex == null || data == null || data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(signature) || data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R')
            {
                return false;
            }
            int width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            if (width <= 0 || height <= 0)
            {
                return false;
            }
            tex.Resize(width, height);
            tex.Apply();
            return true;
        }
    }

    public sealed class Shader : Object
    {
        public bool isSupported => true;

        /// <summary>
        /// Always gives a new shader with the name asked for, whereas Unity gives null for a shader
        /// it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : string.Empty;
            _properties["_MainTex"] = null;
            _properties["_Color"] = Color.white;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _properties = new Dictionary<string, object>(source._properties);
            renderQueue = source.renderQueue;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Texture mainTexture { get => GetTexture("_MainTex"); set => _properties["_MainTex"] = value; }
        public Color color { get => GetColor("_Color"); set => _properties["_Color"] = value; }

        /// <summary>
        /// True here only for _MainTex, _Color, entries copied from another material and names set
        /// through SetInt, whereas Unity answers from the shader's declared properties.
        /// </summary>
        public bool HasProperty(string property) => _properties.ContainsKey(property);
        public void SetInt(string property, int value) => _properties[property] = value;
        public Texture GetTexture(string property) => _properties.TryGetValue(property, out object v) ? v as Texture : null;
        public Color GetColor(string property) => _properties.TryGetValue(property, out object v) && v is Color c ? c : Color.clear;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        /// <summary>
        /// Gives and sets the shared material itself, whereas Unity's getter first replaces it with
        /// a copy owned by this renderer. Edits made through this property therefore reach every
        /// renderer that shares the material.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, value);
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
    }

    public sealed class Sprite : Object
    {
    }

    /// <summary>A camera; each frame the loop calls onPreCull and onPostRender for every enabled one.</summary>
    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;

        internal static void RenderAll()
        {
            foreach (Camera camera in Resources.FindObjectsOfTypeAll<Camera>())
            {
                if (!camera.isActiveAndEnabled)
                {
                    continue;
                }
                onPreCull?.Invoke(camera);
                onPostRender?.Invoke(camera);
            }
        }
    }

    public static class RenderSettings
    {
        public static Color fogColor { get; set; } = new Color(0.5f, 0.55f, 0.6f, 1f);
        public static float fogDensity { get; set; } = 0.002f;
        public static Color ambientLight { get; set; } = new Color(0.4f, 0.4f, 0.4f, 1f);
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080, whereas Unity reports the real screen or window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public sealed class Event
    {
        public static Event current { get; internal set; }

        public EventType type { get; set; }
    }

    /// <summary>Immediate-mode drawing: what is drawn in a frame's OnGUI is kept in Drawn until the next frame.</summary>
    public static class GUI
    {
        public struct DrawCall
        {
            public Rect Position;
            public Texture Image;
            public Color Color;
        }

        internal static readonly List<DrawCall> s_drawn = new List<DrawCall>();

        public static Color color { get; set; } = Color.white;

        public static IReadOnlyList<DrawCall> Drawn => s_drawn;

        public static void DrawTexture(Rect position, Texture image) => s_drawn.Add(new DrawCall { Position = position, Image = image, Color = color });
    }

    /// <summary>Asset bundles are built for the real engine, so this stand-in can read none.</summary>
    public sealed class AssetBundle : Object
    {
        public static AssetBundle LoadFromFile(string path) => null;

        public bool Contains(string name) => false;
        public T LoadAsset<T>(string name) where T : Object => null;
        public void Unload(bool unloadAllLoadedObjects) { }
    }
}
