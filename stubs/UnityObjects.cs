// Stand-in for the Unity engine's objects (UnityEngine, UnityEngine.Rendering): the object tree of
// game objects, components and transforms, and meshes that really merge. Nothing is drawn here:
// renderers, materials, sprites and LOD groups only hold what they are given.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;
using N = System.Numerics;

namespace UnityEngine
{
    public class Object
    {
        private string objectName = "";
        private bool destroyed;
        public virtual string name { get => objectName; set => objectName = value; }
        /// <summary>False for a missing object and for one that was destroyed, as in Unity.</summary>
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static void DestroyImmediate(Object o) => o?.Destroy();
        internal virtual void Destroy() => destroyed = true;
        /// <summary>A deep copy: the object, its components and all its children.</summary>
        public static GameObject Instantiate(GameObject original)
        {
            GameObject copy = original.Copy();
            copy.name += "(Clone)";
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        /// <summary>The scene's root objects, the ones that have no parent.</summary>
        internal static readonly List<GameObject> SceneRoots = [];
        internal readonly List<Component> components = [];
        public int layer;
        public string tag = "Untagged";
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            SceneRoots.Add(this);
        }

        public static GameObject Find(string name) =>
            SceneRoots.SelectMany(root => root.GetComponentsInChildren<Transform>()).FirstOrDefault(t => t.name == name)?.gameObject;

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            components.Add(component);
            // Unity calls a MonoBehaviour's Awake as soon as it is added.
            if (component is MonoBehaviour)
                typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        /// <summary>This object's components, then its children's, depth first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => !includeInactive && !activeSelf ? [] :
            GetComponents<T>().Concat(transform.Cast<Transform>().SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();

        internal override void Destroy()
        {
            base.Destroy();
            foreach (Transform child in transform) child.gameObject.Destroy();
            foreach (Component component in components.ToArray()) component.Destroy();
            transform.Detach();
        }

        internal GameObject Copy()
        {
            var copy = new GameObject(name) { layer = layer, tag = tag, activeSelf = activeSelf };
            foreach (Component component in components) component.CopyTo(copy);
            foreach (Transform child in transform) child.gameObject.Copy().transform.SetParent(copy.transform, false);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal override void Destroy()
        {
            base.Destroy();
            gameObject.components.Remove(this);
        }

        /// <summary>Copies the component's fields onto a new one of target.</summary>
        internal virtual void CopyTo(GameObject target)
        {
            // A shallow copy of every field, private ones included, whose references still point
            // at the original's objects; Unity's Instantiate copies only serialized fields, remaps
            // references inside the cloned hierarchy and calls Awake on a cloned MonoBehaviour,
            // and none of that happens here.
            var copy = (Component)MemberwiseClone();
            copy.gameObject = target;
            target.components.Add(copy);
        }
    }

    public sealed class Transform : Component, IEnumerable
    {
        private readonly List<Transform> children = [];
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        public Transform parent { get; private set; }
        public Matrix4x4 localToWorldMatrix =>
            (parent ? parent.localToWorldMatrix : Matrix4x4.identity) * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Matrix4x4 world = localToWorldMatrix;
            Detach();
            parent = newParent;
            if (newParent) newParent.children.Add(this); else GameObject.SceneRoots.Add(gameObject);
            if (!worldPositionStays) return;
            Matrix4x4 local = (newParent ? newParent.worldToLocalMatrix : Matrix4x4.identity) * world;
            localPosition = local.GetColumn(3); localRotation = local.rotation; localScale = local.lossyScale;
        }

        /// <summary>The direct child of that name.</summary>
        public Transform Find(string name) => children.FirstOrDefault(child => child.name == name);
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        internal void Detach()
        {
            if (parent is not null) parent.children.Remove(this); else GameObject.SceneRoots.Remove(gameObject);
        }

        internal override void CopyTo(GameObject target)
        {
            target.transform.localPosition = localPosition;
            target.transform.localRotation = localRotation;
            target.transform.localScale = localScale;
        }
    }

    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }
    public class Collider : Component { }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials = [];
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = [value]; }
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class ParticleSystemRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        /// <summary>With no bones here, the baked pose is the shared mesh as it stands.</summary>
        public void BakeMesh(Mesh mesh)
        {
            mesh.vertices = sharedMesh.vertices;
            mesh.uv = sharedMesh.uv;
            for (int i = 0; i < sharedMesh.subMeshCount; i++) mesh.SetTriangles(sharedMesh.submeshes[i], i);
        }
    }

    public sealed class MeshFilter : Component { public Mesh sharedMesh; }
    public sealed class Material : Object { }
    public sealed class Sprite : Object { }

    public struct LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
    {
        public float screenRelativeTransitionHeight = screenRelativeTransitionHeight;
        public Renderer[] renderers = renderers;
    }

    public sealed class LODGroup : Component
    {
        private LOD[] lods = [];
        public LOD[] GetLODs() => (LOD[])lods.Clone();
        public void SetLODs(LOD[] value) => lods = (LOD[])value.Clone();
        /// <summary>Nothing is culled here, so there are no culling bounds to keep.</summary>
        public void RecalculateBounds() { }
    }

    public static class LayerMask
    {
        private static readonly string[] Layers = ["Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, null, null, "piece"];
        public static int NameToLayer(string name) => Array.IndexOf(Layers, name);
    }

    public struct CombineInstance
    {
        public Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 transform;
    }

    public sealed class Mesh : Object
    {
        internal readonly List<int[]> submeshes = [];
        /// <summary>
        /// Unity hands out a copy of the vertex and UV arrays, but these getters return the stored
        /// arrays themselves, so writing into one changes the mesh.
        /// </summary>
        public Vector3[] vertices { get; set; } = [];
        public Vector2[] uv { get; set; } = [];
        public Vector3[] normals { get; private set; } = [];
        public Bounds bounds;
        /// <summary>
        /// Only held here: nothing limits the vertex count by it, while in Unity the UInt16 format
        /// holds at most 65535 vertices.
        /// </summary>
        public IndexFormat indexFormat;
        public bool isReadable { get; private set; } = true;
        public int vertexCount => vertices.Length;
        public int subMeshCount => submeshes.Count;
        /// <summary>All submeshes' triangles; setting them makes one submesh and recalculates the bounds.</summary>
        public int[] triangles { get => submeshes.SelectMany(s => s).ToArray(); set { submeshes.Clear(); SetTriangles(value, 0); } }

        public void SetVertices(List<Vector3> value) => vertices = value.ToArray();
        /// <summary>Only channel 0, the main UVs, is kept here.</summary>
        public void SetUVs(int channel, List<Vector2> value) => uv = value.ToArray();
        /// <summary>
        /// Vertices, UVs and triangles stay readable here after the mesh is marked no longer
        /// readable; Unity then refuses to read them on the CPU and refuses to combine such a mesh.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) => isReadable &= !markNoLongerReadable;

        public void SetTriangles(IEnumerable<int> value, int submesh)
        {
            while (submeshes.Count <= submesh) submeshes.Add([]);
            submeshes[submesh] = value.ToArray();
            RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            bounds = vertices.Length == 0 ? default : new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 vertex in vertices) bounds.Encapsulate(vertex);
        }

        public void RecalculateNormals()
        {
            var sums = new N.Vector3[vertices.Length];
            int[] t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                N.Vector3 a = vertices[t[i]], face = N.Vector3.Cross((N.Vector3)vertices[t[i + 1]] - a, (N.Vector3)vertices[t[i + 2]] - a);
                for (int k = i; k < i + 3; k++) sums[t[k]] += face;
            }
            normals = sums.Select(n => (Vector3)(n == N.Vector3.Zero ? n : N.Vector3.Normalize(n))).ToArray();
        }

        /// <summary>
        /// Puts the chosen submesh of each instance, moved by its matrix, into this mesh: as one
        /// submesh when merged, else one submesh each. Each instance brings its mesh's vertices.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var allVertices = new List<Vector3>();
            var allUv = new List<Vector2>();
            var parts = new List<List<int>>();
            foreach (CombineInstance instance in combine)
            {
                int start = allVertices.Count;
                Mesh mesh = instance.mesh;
                // Only positions and main UVs are combined, and any earlier normals stay as they
                // were; Unity also combines normals and the other vertex channels.
                allVertices.AddRange(useMatrices ? mesh.vertices.Select(v => instance.transform.MultiplyPoint3x4(v)) : mesh.vertices);
                allUv.AddRange(mesh.uv.Length == mesh.vertexCount ? mesh.uv : new Vector2[mesh.vertexCount]);
                if (!mergeSubMeshes || parts.Count == 0) parts.Add([]);
                parts[parts.Count - 1].AddRange(mesh.submeshes[instance.subMeshIndex].Select(i => i + start));
            }
            vertices = allVertices.ToArray();
            uv = allUv.ToArray();
            submeshes.Clear();
            submeshes.AddRange(parts.Select(p => p.ToArray()));
            RecalculateBounds();
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}
