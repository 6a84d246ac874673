// Stand-in for Unity's UnityEngine.Mesh: holds its vertex data; bounds follow the vertices unless told not to.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0];

        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = (Vector3[])value.Clone(); RecalculateBounds(); } }
        /// <summary>
        /// Returns the stored array itself, not a copy as Unity does, so editing it changes the
        /// mesh.
        /// </summary>
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color32[] colors32 { get; set; } = new Color32[0];
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }

        public void MarkDynamic() { }
        public void SetTriangles(List<int> triangles, int submesh) => this.triangles = triangles.ToArray();
        /// <summary>
        /// Topology and submesh are ignored and bounds are never recalculated here, unlike Unity.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds) => triangles = (int[])indices.Clone();

        public void SetVertices(Vector3[] inVertices, int start, int length, MeshUpdateFlags flags)
        {
            verts = new Vector3[length];
            System.Array.Copy(inVertices, start, verts, 0, length);
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) RecalculateBounds();
        }

        private void RecalculateBounds()
        {
            Bounds b = new Bounds(verts.Length > 0 ? verts[0] : Vector3.zero, Vector3.zero);
            foreach (Vector3 v in verts) b.Encapsulate(v);
            bounds = b;
        }
    }
}
