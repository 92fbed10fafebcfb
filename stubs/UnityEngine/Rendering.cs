// Stand-in for Unity's rendering (camera, fog, meshes, renderers, materials, lights, lines, textures, instanced
// drawing, URP's camera data and Volume): keeps what it is told and works out the geometry it is asked for.
// Draws nothing.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        private float aspectSet;

        public float fieldOfView { get; set; } = 60f;

        // The screen's aspect until one is set, as in Unity.
        public float aspect
        {
            get => aspectSet > 0f ? aspectSet : (float)Screen.width / Screen.height;
            set => aspectSet = value;
        }

        public float farClipPlane { get; set; } = 1000f;

        // The first enabled camera tagged MainCamera.
        public static Camera main
        {
            get
            {
                foreach (var camera in PlayerLoop.All<Camera>())
                    if (camera.enabled && camera.CompareTag("MainCamera")) return camera;
                return null;
            }
        }

        public static float VerticalToHorizontalFieldOfView(float verticalFieldOfView, float aspectRatio) =>
            2f * Mathf.Atan(Mathf.Tan(verticalFieldOfView * Mathf.Deg2Rad * 0.5f) * aspectRatio) * Mathf.Rad2Deg;
    }

    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogEndDistance { get; set; } = 300f;
    }

    public sealed class Mesh : Object
    {
        /// <summary>
        /// Each array is stored and returned as the same instance, so editing an array that a
        /// getter returned changes the mesh; Unity's getters hand out copies.
        /// </summary>
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        /// <summary>
        /// Setting triangles leaves bounds as they were here; in Unity, assigning triangles also
        /// recalculates the bounds.
        /// </summary>
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }

        // Each vertex's normal: the sum of its triangles' (area-weighted) normals, normalized.
        public void RecalculateNormals()
        {
            var sum = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                Vector3 n = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
                sum[a] += n;
                sum[b] += n;
                sum[c] += n;
            }
            for (int i = 0; i < sum.Length; i++) sum[i] = sum[i].normalized;
            normals = sum;
        }

        // No GPU copy to make: the mesh stays as it is.
        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        // Unity's default positionCount.
        private readonly Vector3[] positions = new Vector3[2];

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= positions.Length)
                Debug.LogError("LineRenderer.SetPosition index out of bounds!");
            else positions[index] = position;
        }
    }

    public class Material : Object { }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, GraphicsBuffer> buffers = new Dictionary<string, GraphicsBuffer>();

        public void SetBuffer(string name, GraphicsBuffer value) => buffers[name] = value;
    }

    public enum LightType { Directional, Point }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
    }

    public sealed class Texture2D : Object
    {
        public int width { get; }
        public int height { get; }

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public sealed class Sprite : Object { }

    public sealed class GraphicsBuffer
    {
        public enum Target { Structured = 16 }

        private Array data;

        public int count { get; }
        public int stride { get; }

        public GraphicsBuffer(Target target, int count, int stride)
        {
            this.count = count;
            this.stride = stride;
        }

        public void SetData(Array data)
        {
            if (data.Length * Marshal.SizeOf(data.GetType().GetElementType()) > count * stride)
                throw new ArgumentException("SetData: the data is larger than the GraphicsBuffer");
            this.data = (Array)data.Clone();
        }

        public void Release() => data = null;
    }

    public struct RenderParams
    {
        public Material material { get; set; }
        public Bounds worldBounds { get; set; }
        public MaterialPropertyBlock matProps { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public int layer { get; set; }

        public RenderParams(Material mat)
        {
            material = mat;
            worldBounds = default(Bounds);
            matProps = null;
            shadowCastingMode = ShadowCastingMode.On;
            receiveShadows = true;
            layer = 0;
        }
    }

    public static class Graphics
    {
        /// <summary>
        /// Only the argument checks run and nothing is drawn, whereas Unity queues the instances
        /// for rendering.
        /// </summary>
        public static void RenderMeshPrimitives(ref RenderParams rparams, Mesh mesh, int submeshIndex, int instanceCount, int startInstance = 0)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (rparams.material == null) throw new ArgumentNullException("rparams.material");
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public class Volume : MonoBehaviour
    {
        public float weight = 1f;
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        // The pipeline's renderer by index; -1 is its default.
        private int rendererIndex = -1;

        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; } = true;

        public void SetRenderer(int index) => rendererIndex = index;
    }

    public static class CameraExtensions
    {
        // As in URP: the camera's data component, added when it has none.
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var data = camera.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }
}
