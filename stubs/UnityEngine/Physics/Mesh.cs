// Stand-in for UnityEngine's Mesh: plain vertex/index data with real bounds. Nothing is drawn;
// MeshCollider reads the triangles.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Mesh : Object
    {
        internal Vector3[] vertexData = new Vector3[0];
        internal int[] triangleData = new int[0];
        internal int version;
        Vector3[] normalData = new Vector3[0];
        Vector2[] uvData = new Vector2[0];
        Color[] colorData = new Color[0];

        public IndexFormat indexFormat = IndexFormat.UInt16;
        public Bounds bounds;

        public Vector3[] vertices
        {
            get => (Vector3[])vertexData.Clone();
            set { vertexData = (Vector3[])value.Clone(); version++; }
        }

        /// <summary>Setting the triangles recalculates the bounds, as in Unity.</summary>
        public int[] triangles
        {
            get => (int[])triangleData.Clone();
            set { SetTriangles(value, 0); }
        }

        public Vector3[] normals { get => (Vector3[])normalData.Clone(); set => normalData = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvData.Clone(); set => uvData = (Vector2[])value.Clone(); }
        public Color[] colors { get => (Color[])colorData.Clone(); set => colorData = (Color[])value.Clone(); }

        public void SetVertices(List<Vector3> inVertices) { vertexData = inVertices.ToArray(); version++; }
        public void SetNormals(List<Vector3> inNormals) => normalData = inNormals.ToArray();

        /// <summary>Only channel 0 (uv) is kept.</summary>
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel == 0) uvData = uvs.ToArray();
        }

        /// <summary>Only one submesh is kept.</summary>
        public void SetTriangles(List<int> inTriangles, int submesh) => SetTriangles(inTriangles.ToArray(), submesh);

        public void SetTriangles(int[] inTriangles, int submesh)
        {
            // Indices are not checked against the vertex count here, unlike Unity, which rejects
            // triangles that point past the vertex array and logs an error.
            triangleData = (int[])inTriangles.Clone();
            version++;
            RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (vertexData.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = vertexData[0], max = vertexData[0];
            foreach (Vector3 v in vertexData) { min = Geo.Min(min, v); max = Geo.Max(max, v); }
            bounds = Geo.FromMinMax(min, max);
        }
    }
}
