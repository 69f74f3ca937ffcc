// Stand-in for the Unity engine: cameras (a perspective projection from the camera's position along
// +Z; its rotation is not modelled), frustum tests, renderers with a unit-cube mesh, materials,
// shaders, canvases, the screen and gizmos (which draw nothing). Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Camera : Component
    {
        public int cullingMask = -1;
        public float fieldOfView = 60, nearClipPlane = 0.3f, farClipPlane = 1000;

        /// <summary>The first camera of an active game object tagged MainCamera.</summary>
        public static Camera main => GameObject.all.Where(go => go.activeInHierarchy && go.tag == "MainCamera").Select(go => go.GetComponent<Camera>()).FirstOrDefault(c => c != null);

        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        internal float TanY => (float) Math.Tan(fieldOfView * Math.PI / 360);
        internal float TanX => TanY * pixelWidth / pixelHeight;

        /// <summary>x and y from 0 to 1 across the view, z the distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var v = position - transform.position;
            return new Vector3(0.5f + v.x / (v.z * TanX) / 2, 0.5f + v.y / (v.z * TanY) / 2, v.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }
    }

    public static class GeometryUtility
    {
        /// <summary>Left, right, bottom, top, near and far planes, their normals pointing inside.</summary>
        public static Plane[] CalculateFrustumPlanes(Camera camera)
        {
            var eye = camera.transform.position;
            float tx = camera.TanX, ty = camera.TanY;
            return new[]
            {
                new Plane(new Vector3(1, 0, tx), eye), new Plane(new Vector3(-1, 0, tx), eye),
                new Plane(new Vector3(0, 1, ty), eye), new Plane(new Vector3(0, -1, ty), eye),
                new Plane(new Vector3(0, 0, 1), eye + new Vector3(0, 0, camera.nearClipPlane)),
                new Plane(new Vector3(0, 0, -1), eye + new Vector3(0, 0, camera.farClipPlane))
            };
        }

        /// <summary>False when the box lies wholly behind one of the planes.</summary>
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            foreach (var plane in planes)
            {
                var n = plane.normal;
                var corner = bounds.center + new Vector3(Math.Sign(n.x) * bounds.extents.x, Math.Sign(n.y) * bounds.extents.y, Math.Sign(n.z) * bounds.extents.z);
                if (plane.GetDistanceToPoint(corner) < 0) return false;
            }
            return true;
        }
    }

    public class Renderer : Component
    {
        Material[] shared = new Material[0];
        bool instanced;

        /// <summary>Drawn while its game object is active.</summary>
        public bool isVisible => gameObject.activeInHierarchy;

        /// <summary>World bounds of a unit cube placed by the transform.</summary>
        public Bounds bounds => new Bounds(transform.position, transform.lossyScale);

        /// <summary>Reading gives this renderer's own copies of its materials, made on the first read.</summary>
        public Material[] materials
        {
            get
            {
                if (!instanced) shared = shared.Select(m => new Material(m)).ToArray();
                instanced = true;
                return (Material[]) shared.Clone();
            }
        }

        public Material material
        {
            get => materials.FirstOrDefault();
            set
            {
                if (shared.Length == 0) shared = new Material[1];
                shared[0] = value;
            }
        }
    }

    public class MeshFilter : Component { }

    public class Material : Object
    {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        public Shader shader;

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            shader = source.shader;
            floats = new Dictionary<string, float>(source.floats);
        }

        public void SetFloat(string name, float value) => floats[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out var value) ? value : 0;
    }

    /// <summary>A blank placeholder: Find gives the same shader object for the same name.</summary>
    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> Shaders = new Dictionary<string, Shader>();

        public static Shader Find(string name)
        {
            if (!Shaders.TryGetValue(name, out var shader)) Shaders[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Component
    {
        public RenderMode renderMode;
    }

    public struct Resolution
    {
        public int refreshRate;
    }

    public static class Screen
    {
        public static int width = 1920, height = 1080;
        public static Resolution currentResolution => new Resolution { refreshRate = 60 };
    }

    public static class Gizmos
    {
        public static Color color { get; set; }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }
}
