// Stand-in for the Unity engine parts the effect runtime uses: cameras, renderers, lights,
// particle systems, meshes, materials and shaders, and the frustum tests of GeometryUtility.
// Nothing is drawn; the frustum maths is computed for real.
using System;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    [Flags] public enum DepthTextureMode { Depth = 1 }
    public enum RenderingPath { UsePlayerSettings = -1, Forward = 1, DeferredShading = 3 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    public partial class Camera : Behaviour
    {
        /// <summary>The first enabled camera tagged MainCamera, as Unity finds it.</summary>
        public static Camera main => Array.Find(FindObjectsOfType<Camera>(), c => c.tag == "MainCamera");

        public float fieldOfView { get; set; } = 60f;
        public float aspect { get; set; } = 16f / 9f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public int cullingMask { get; set; } = -1;
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        /// <summary>
        /// UsePlayerSettings always resolves to Forward in this stub; Unity resolves it to the path
        /// chosen in the project's graphics settings.
        /// </summary>
        public RenderingPath actualRenderingPath => renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.Forward : renderingPath;
        public bool allowHDR { get; set; } = true;

        public void Render() { }
    }

    public partial class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }
    }

    public partial class ParticleSystemRenderer : Renderer
    {
        public Material trailMaterial { get; set; }
    }

    public partial class LineRenderer : Renderer { }

    public partial class TrailRenderer : Renderer
    {
        public void Clear() { }
    }

    public partial class Light : Behaviour { }

    public partial class AudioSource : Behaviour
    {
        public bool playOnAwake { get; set; } = true;
    }

    /// <summary>
    /// A particle system's playing state and live particle count. The calls without withChildren
    /// act on the system and every particle system below it, as Unity's do.
    /// </summary>
    public partial class ParticleSystem : Component
    {
        public bool isPlaying { get; set; }
        public int particleCount { get; set; }

        public void Play() => Play(true);
        public void Play(bool withChildren) { foreach (ParticleSystem s in Targets(withChildren)) s.isPlaying = true; }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem s in Targets(withChildren))
            {
                s.isPlaying = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) s.particleCount = 0;
            }
        }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (ParticleSystem s in Targets(withChildren)) s.particleCount = 0; }
        /// <summary>
        /// Does nothing here, so particleCount and isPlaying stay as they were; Unity advances the
        /// particles by t seconds.
        /// </summary>
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep) { }

        ParticleSystem[] Targets(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
    }

    public partial class Shader : Object { }

    public partial class Material : Object
    {
        public Shader shader { get; set; }
    }

    public partial class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
    }

    public static partial class Graphics
    {
        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer, Camera camera) { }
    }

    public partial struct Plane
    {
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Plane(Vector3 inNormal, Vector3 inPoint)
        {
            normal = inNormal.normalized;
            distance = -Vector3.Dot(normal, inPoint);
        }
        public float GetDistanceToPoint(Vector3 point) => Vector3.Dot(normal, point) + distance;
    }

    public partial struct Bounds
    {
        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
    }

    public static partial class GeometryUtility
    {
        /// <summary>
        /// The six planes of a perspective camera's view volume (left, right, bottom, top, near,
        /// far), normals pointing inward.
        /// </summary>
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            Transform t = camera.transform;
            Vector3 at = t.position;
            Quaternion turn = t.rotation;
            float tanV = (float)Math.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float tanH = tanV * camera.aspect;
            // The planes are always built from fieldOfView and aspect, so orthographic and
            // orthographicSize are ignored; Unity gives box-shaped planes for an orthographic
            // camera.
            planes[0] = new Plane(turn * new Vector3(1f, 0f, tanH), at);
            planes[1] = new Plane(turn * new Vector3(-1f, 0f, tanH), at);
            planes[2] = new Plane(turn * new Vector3(0f, 1f, tanV), at);
            planes[3] = new Plane(turn * new Vector3(0f, -1f, tanV), at);
            planes[4] = new Plane(t.forward, at + t.forward * camera.nearClipPlane);
            planes[5] = new Plane(-t.forward, at + t.forward * camera.farClipPlane);
        }

        /// <summary>False when the box lies wholly behind any one plane.</summary>
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            foreach (Plane plane in planes)
            {
                Vector3 n = plane.normal, e = bounds.extents;
                float reach = Mathf.Abs(n.x) * e.x + Mathf.Abs(n.y) * e.y + Mathf.Abs(n.z) * e.z;
                if (plane.GetDistanceToPoint(bounds.center) + reach < 0f) return false;
            }
            return true;
        }
    }
}
