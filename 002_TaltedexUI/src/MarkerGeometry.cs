/*
 * Builds the marker's ring and beam meshes and its two materials on first request, then returns
 * the cached objects on later calls. Both meshes are built around the unit circle in the XZ plane,
 * using the same angular step. Both materials come from the same factory and differ only in their
 * depth test. Destroy releases all four objects and clears the cached fields, so the next accessor
 * call builds a fresh one.
 */
using UnityEngine;

namespace Taltedex.UI {
    /// <summary>
    /// Shared meshes and materials for the selection marker: a ring with soft edges and a
    /// beam that fades towards its top. The front material draws where the marker passes the
    /// depth test; the behind material draws where it is occluded.
    /// </summary>
    internal static class MarkerGeometry {
        /// <summary>
        /// Number of angular steps around the circle; 72 gives 5-degree steps, so the ring has 216
        /// vertices and 864 triangle indices and the beam has 144 vertices and 432 indices.
        /// </summary>
        private const int Segments = 72;
        /// <summary>
        /// The ring spans radius 0.915 to 1.085, centred on the unit circle.
        /// </summary>
        private const float RingHalfWidth = 0.085f;
        private static Mesh _ring, _beam;
        private static Material _front, _behind;

        internal static Mesh Ring() {
            if (_ring != null) return _ring;
            // Each segment has three vertices (inner, middle, outer) and two bands of two
            // triangles each, hence 3 vertices and 12 indices per segment.
            var v = new Vector3[Segments * 3];
            var color = new Color[Segments * 3];
            var t = new int[Segments * 12];
            for (int i = 0; i < Segments; i++) {
                float a = Mathf.PI * 2f * i / Segments;
                float cos = Mathf.Cos(a), sin = Mathf.Sin(a);
                int o = i * 3;
                v[o] = new Vector3(cos * (1f - RingHalfWidth), 0f, sin * (1f - RingHalfWidth));
                v[o + 1] = new Vector3(cos, 0f, sin);
                v[o + 2] = new Vector3(cos * (1f + RingHalfWidth), 0f, sin * (1f + RingHalfWidth));
                color[o] = new Color(1f, 1f, 1f, 0f);
                color[o + 1] = Color.white;
                color[o + 2] = new Color(1f, 1f, 1f, 0f);
                // Index of the next segment's first vertex; it wraps to 0 for the last segment (i
                // = 71), which closes the ring.
                int n = ((i + 1) % Segments) * 3;
                int q = i * 12;
                // The first two triangles join the inner and middle vertices of this segment and
                // the next one; the last two do the same for the middle and outer vertices.
                t[q] = o; t[q + 1] = o + 1; t[q + 2] = n + 1;
                t[q + 3] = o; t[q + 4] = n + 1; t[q + 5] = n;
                t[q + 6] = o + 1; t[q + 7] = o + 2; t[q + 8] = n + 2;
                t[q + 9] = o + 1; t[q + 10] = n + 2; t[q + 11] = n + 1;
            }
            _ring = Build("taltedex-selection-ring", v, color, t);
            return _ring;
        }

        /// <summary>
        /// An open cylinder of radius 1 from y = 0 to y = 1, with two vertices per segment and no
        /// caps.
        /// </summary>
        internal static Mesh Beam() {
            if (_beam != null) return _beam;
            var v = new Vector3[Segments * 2];
            var color = new Color[Segments * 2];
            var t = new int[Segments * 6];
            for (int i = 0; i < Segments; i++) {
                float a = Mathf.PI * 2f * i / Segments;
                float cos = Mathf.Cos(a), sin = Mathf.Sin(a);
                int o = i * 2;
                v[o] = new Vector3(cos, 0f, sin);
                v[o + 1] = new Vector3(cos, 1f, sin);
                color[o] = Color.white;
                color[o + 1] = new Color(1f, 1f, 1f, 0f);
                int n = ((i + 1) % Segments) * 2;
                int q = i * 6;
                t[q] = o; t[q + 1] = o + 1; t[q + 2] = n + 1;
                t[q + 3] = o; t[q + 4] = n + 1; t[q + 5] = n;
            }
            _beam = Build("taltedex-selection-beam", v, color, t);
            return _beam;
        }

        internal static Material Front() {
            // Returns null if CreateMaterial finds no shader, and then tries again on every call
            // while the field stays null.
            if (_front == null) _front = CreateMaterial("taltedex-marker-front", UnityEngine.Rendering.CompareFunction.LessEqual);
            return _front;
        }

        internal static Material Behind() {
            if (_behind == null) _behind = CreateMaterial("taltedex-marker-behind", UnityEngine.Rendering.CompareFunction.Greater);
            return _behind;
        }

        /// <summary>
        /// DestroyObject skips null fields, so this can run before anything has been built or more
        /// than once.
        /// </summary>
        internal static void Destroy() {
            DestroyObject(_ring); _ring = null;
            DestroyObject(_beam); _beam = null;
            DestroyObject(_front); _front = null;
            DestroyObject(_behind); _behind = null;
        }

        private static Mesh Build(string name, Vector3[] verts, Color[] colors, int[] tris) {
            var mesh = new Mesh();
            mesh.name = name;
            // HideAndDontSave keeps the mesh out of the hierarchy and out of unused-asset
            // unloading, so it lives until Destroy releases it.
            mesh.hideFlags = HideFlags.HideAndDontSave;
            mesh.vertices = verts;
            mesh.colors = colors;
            // Triangles are set after the vertices because Unity checks each index against the
            // current vertex count.
            mesh.triangles = tris;
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Material CreateMaterial(string name, UnityEngine.Rendering.CompareFunction zTest) {
            // Tries three built-in shaders in turn; if none is found, no material is created and
            // the caller gets null.
            var shader = Shader.Find("Hidden/Internal-Colored");
            if (shader == null) shader = Shader.Find("Sprites/Default");
            if (shader == null) shader = Shader.Find("UI/Default");
            if (shader == null) return null;
            var material = new Material(shader);
            material.name = name;
            material.hideFlags = HideFlags.HideAndDontSave;
            // SrcAlpha/One is additive blending: the colour is scaled by vertex alpha and added to
            // the background, so alpha-0 vertices add nothing.
            material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
            material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            // With depth writes off, the marker never hides itself or transparent objects drawn
            // later.
            material.SetInt("_ZWrite", 0);
            material.SetInt("_ZTest", (int)zTest);
            // Queue 3100 draws the marker after objects in the default transparent queue.
            material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent + 100;
            return material;
        }

        private static void DestroyObject(UnityEngine.Object o) {
            if (o != null) UnityEngine.Object.Destroy(o);
        }
    }

}
