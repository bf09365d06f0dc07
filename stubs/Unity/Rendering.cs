// Stand-in for Unity's meshes, renderers, animator and textures: they hold what they are given,
// and draw nothing.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<int, int> _integers = new();

        /// <summary>
        /// This uses string.GetHashCode, which .NET randomises per process, so ids match only
        /// within one run, unlike Unity's fixed hash.
        /// </summary>
        public static int StringToHash(string name) => name.GetHashCode();
        public int GetInteger(int id) => _integers.GetValueOrDefault(id);
        public void SetInteger(int id, int value) => _integers[id] = value;
    }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        private readonly Color[] _pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        // Row 0 is the bottom one.
        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;
        public Color GetPixel(int x, int y) => _pixels[y * width + x];

        public void Apply()
        {
        }
    }

    public enum SpriteMeshType { FullRect, Tight }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude,
            SpriteMeshType meshType, Vector4 border) => new() { texture = texture };
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
