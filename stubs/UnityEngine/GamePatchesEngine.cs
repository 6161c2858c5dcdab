// Stand-in for the Unity engine types that the small game patches touch: Mesh (holds the arrays
// it is given; nothing is uploaded to a GPU), IndexFormat, ScriptableObject and TextMeshPro's
// input field (holds its text).
using System;
using System.Runtime.CompilerServices;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt32 }
}

namespace UnityEngine
{
    public partial class ScriptableObject : Object { }

    public partial class Mesh : Object
    {
        Vector3[] meshVertices = Array.Empty<Vector3>();
        Vector2[] meshUv = Array.Empty<Vector2>();
        Color[] meshColors = Array.Empty<Color>();
        int[] meshTriangles = Array.Empty<int>();

        // As in Unity, the getters hand out copies.
        public Vector3[] vertices { get => (Vector3[])meshVertices.Clone(); set => meshVertices = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])meshUv.Clone(); set => meshUv = (Vector2[])value.Clone(); }
        public Color[] colors { get => (Color[])meshColors.Clone(); set => meshColors = (Color[])value.Clone(); }
        public int[] triangles { get => (int[])meshTriangles.Clone(); set => meshTriangles = (int[])value.Clone(); }

        public void Clear()
        {
            meshVertices = Array.Empty<Vector3>();
            meshUv = Array.Empty<Vector2>();
            meshColors = Array.Empty<Color>();
            meshTriangles = Array.Empty<int>();
        }

        public void SetVertices(Vector3[] inVertices, int start, int length) => meshVertices = Range(inVertices, start, length);
        public void SetUVs(int channel, Vector2[] uvs, int start, int length) => meshUv = Range(uvs, start, length);
        public void SetColors(Color[] inColors, int start, int length) => meshColors = Range(inColors, start, length);
        public void RecalculateBounds() { }
        public void UploadMeshData(bool markNoLongerReadable) { }

        // The private upload that SetTriangles ends in; the trail patch binds it by name.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetTrianglesImpl(int submesh, IndexFormat indicesFormat, Array triangles, int trianglesArrayLength, int start, int length, bool calculateBounds, int baseVertex)
        {
            var copy = new int[length];
            for (int i = 0; i < length; i++) copy[i] = Convert.ToInt32(triangles.GetValue(start + i)) + baseVertex;
            meshTriangles = copy;
        }

        static T[] Range<T>(T[] source, int start, int length)
        {
            var copy = new T[length];
            Array.Copy(source, start, copy, 0, length);
            return copy;
        }
    }
}

namespace TMPro
{
    public partial class TMP_InputField : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = "";
    }
}
