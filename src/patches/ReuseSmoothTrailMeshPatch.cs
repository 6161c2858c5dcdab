/*
 * Replaces SmoothTrailMesh.GenerateMesh with a rebuild into arrays kept per trail in a weak table,
 * when the option is on and the triangle upload method could be bound. The arrays grow as needed
 * but are not reallocated every frame. The prefix fills vertices, UVs, colours and indices for the
 * current points, uploads only the used range, and returns false to skip the original. Any case it
 * cannot handle returns true, so the vanilla rebuild runs.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace ROR_O.patches;

// Experimental: SmoothTrailMesh.GenerateMesh builds the same arrays as the
// vanilla rebuild from the same values, in buffers kept per trail, and uploads
// only the used range.
[HarmonyPatch(typeof(SmoothTrailMesh), nameof(SmoothTrailMesh.GenerateMesh))]
internal static class ReuseSmoothTrailMeshPatch
{
    private static ConfigEntry<bool> entry;
    /// <summary>
    /// Bound once by PrepareUpload; while it is null, every call falls back to vanilla.
    /// </summary>
    private static UploadTriangles uploadTriangles;
    private static bool uploadLookupDone;

    internal static void Register(RORO plugin)
    {
        entry = plugin.Config.Bind("Network", "Experimental Trail Mesh Buffers", false,
            "Experimental. SmoothTrailMesh.LateUpdate is in PreLateUpdate, the late window. On, that rebuild " +
            "keeps buffers on the trail and uploads only the used range. Off runs the vanilla rebuild again. " +
            "Off by default.");
        RiskOfOptionsIntegration.Hold(new RiskOfOptionsCatalog
        {
            EnableExperimentalTrailMeshBuffers = entry
        });
    }

    private static bool Prefix(SmoothTrailMesh __instance)
    {
        if (entry == null || !entry.Value || !PrepareUpload()) return true;

        var points = __instance.pointsQueue;
        var mesh = __instance.mesh;
        if (points == null || !mesh) return true;

        var count = points.Count;
        var vertexCount = count * 2;
        // Example: 5 points give 10 vertices and 4 segments of 6 indices, 24 in all; 1 point gives
        // 2 vertices and 0 indices.
        var indexCount = (count - 1) * 6;
        // An empty queue returns to vanilla, and so does a count large enough for the products to
        // wrap negative.
        if (count <= 0 || vertexCount <= 0 || indexCount < 0) return true;

        // A trail's buffers are created on its first rebuild here and live as long as the weak
        // table keeps that trail.
        var buffers = BuffersByTrail.GetOrCreateValue(__instance);
        // Grow returns false when doubling would overflow, which also defers to vanilla. Indices
        // are grown only when there is at least one segment.
        if (!Grow(ref buffers.Vertices, vertexCount) || !Grow(ref buffers.Uvs, vertexCount) ||
            !Grow(ref buffers.Colors, vertexCount) || indexCount > 0 && !Grow(ref buffers.Indices, indexCount))
            return true;

        // Clear covers the previous frame's longer trail.
        Array.Clear(buffers.Colors, 0, vertexCount);
        var fadeAlpha = __instance.fadeVertexAlpha;
        var now = Time.time;
        var span = now - points.Peek().time;
        // The ratio is 1 for the oldest point and falls toward 0 for newer ones. Example: points
        // at 1.0 s and 1.5 s with now at 2.0 give a span of 1.0 and ratios 1.0 and 0.5.
        var inverseSpan = 1f / span;
        var vertex = 0;
        foreach (var point in points)
        {
            var ratio = (now - point.time) * inverseSpan;
            buffers.Vertices[vertex] = point.vertex1;
            buffers.Uvs[vertex] = new Vector2(1f, ratio);
            // Only the first vertex of each pair gets a colour write; the second keeps the zero
            // colour left by Array.Clear.
            buffers.Colors[vertex] = new Color(1f, 1f, 1f, fadeAlpha ? 1f - ratio : 1f);
            vertex++;
            buffers.Vertices[vertex] = point.vertex2;
            buffers.Uvs[vertex] = new Vector2(0f, ratio);
            vertex++;
        }

        var index = 0;
        var start = 0;
        var segments = count - 1;
        for (var i = 0; i < segments; i++)
        {
            // Segment k uses s = 2k for triangles (s, s+1, s+2) and (s+3, s+2, s+1), both wound
            // the same way. Segment 0 gives 0,1,2 and 3,2,1.
            buffers.Indices[index] = start;
            buffers.Indices[index + 1] = start + 1;
            buffers.Indices[index + 2] = start + 2;
            buffers.Indices[index + 3] = start + 3;
            buffers.Indices[index + 4] = start + 2;
            buffers.Indices[index + 5] = start + 1;
            index += 6;
            start += 2;
        }

        // With no segments, an empty array of length 0 is passed.
        var triangles = indexCount == 0 ? Array.Empty<int>() : buffers.Indices;
        mesh.Clear();
        // Vertices are set before the triangles so the uploaded indices refer to vertices the mesh
        // already holds.
        mesh.SetVertices(buffers.Vertices, 0, vertexCount);
        mesh.SetUVs(0, buffers.Uvs, 0, vertexCount);
        // Only the first indexCount entries of the reused buffer are uploaded, so stale entries
        // beyond them are ignored.
        uploadTriangles(mesh, -1, IndexFormat.UInt32, triangles, triangles.Length, 0, indexCount, true, 0);
        mesh.SetColors(buffers.Colors, 0, vertexCount);
        mesh.RecalculateBounds();
        mesh.UploadMeshData(false);
        return false;
    }

    // The 9-argument SetTrianglesImpl takes a range and a baseVertex.
    private static bool PrepareUpload()
    {
        // The lookup runs only once; later calls return its cached outcome.
        if (uploadLookupDone) return uploadTriangles != null;

        uploadLookupDone = true;
        var method = AccessTools.Method(typeof(Mesh), "SetTrianglesImpl");
        if (method == null)
        {
            RORO.GlobalLogger?.LogWarning(
                "Trail mesh buffers stay on the vanilla rebuild: SetTrianglesImpl was not found.");
            return false;
        }

        try
        {
            uploadTriangles =
                AccessTools.MethodDelegate<UploadTriangles>(method);
            return true;
        }
        catch (Exception ex)
        {
            RORO.GlobalLogger?.LogWarning($"Trail mesh buffers stay on the vanilla rebuild: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Allocates a fresh array without copying the old contents, since the caller rewrites every
    /// used slot. Example: length 0 and needed 10 give capacities 4, 8 and then 16.
    /// </summary>
    private static bool Grow<T>(ref T[] buffer, int needed)
    {
        if (buffer.Length >= needed) return true;

        // Stop doubling before the capacity overflows.
        var capacity = buffer.Length == 0 ? 4 : buffer.Length;
        while (capacity < needed)
        {
            if (capacity > int.MaxValue / 2) return false;
            capacity *= 2;
        }

        buffer = new T[capacity];
        return true;
    }

    private static readonly FixedConditionalWeakTable<SmoothTrailMesh, Buffers> BuffersByTrail =
        new();

    private sealed class Buffers
    {
        public Vector3[] Vertices = Array.Empty<Vector3>();
        public Vector2[] Uvs = Array.Empty<Vector2>();
        public Color[] Colors = Array.Empty<Color>();
        public int[] Indices = Array.Empty<int>();
    }

    /// <summary>
    /// Mirrors the parameter list of the nine-argument SetTrianglesImpl so that MethodDelegate can
    /// bind to it.
    /// </summary>
    private delegate void UploadTriangles(Mesh mesh, int submesh, IndexFormat indicesFormat,
        Array triangles, int trianglesArrayLength, int start, int length,
        bool calculateBounds, int baseVertex);
}
