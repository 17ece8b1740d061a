/*
 * Builds a pile of copies of an item's visual under a target transform. Build collects the item's
 * renderable submeshes, turns and rescales them to a style-specific size centered on the origin,
 * and then asks Placements or FlatPlacements for one pose matrix per copy. Readable submeshes are
 * grouped by material into CombineInstance lists, which Emit merges into one mesh per material; a
 * wooden tray and rope ties can be added to those lists. Unreadable meshes instead get one child
 * object per mesh and pose. Every mesh created along the way is appended to the caller's owned
 * list, and a single-level LODGroup is added last so that it covers all the new renderers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace MorePiles
{
    internal static class PileGeometry
    {
        /// <summary>
        /// One submesh of a mesh together with the material drawn on it and the matrix that places
        /// it in the item's space; the list of these is what gets reoriented, measured and copied.
        /// </summary>
        private readonly struct Part(Mesh mesh, int submesh, Material material, Matrix4x4 matrix)
        {
            internal readonly Mesh Mesh = mesh;
            internal readonly int Submesh = submesh;
            internal readonly Material Material = material;
            /// <summary>
            /// Maps mesh-local points into the part's current space; TransformParts and Add
            /// multiply further matrices on the left, so those matrices are applied after this one.
            /// </summary>
            internal readonly Matrix4x4 Matrix = matrix;
        }

        /// <summary>
        /// Returns the number of copies placed. The target must have a parent because Emit names
        /// meshes after it. flatTop switches to the layered grid layout and the flat-top
        /// orientation rules.
        /// </summary>
        internal static int Build(GameObject source, PileStyle style, bool tray, Transform target,
            List<Mesh> owned, bool flatTop = false)
        {
            var parts = Gather(source, owned);
            // For these two items, parts are dropped by material name before measuring, so the
            // removed geometry affects neither the bounds nor the scale.
            if (source.name == "Turnip")
                parts.RemoveAll(p => p.Material.name == "Turnip");
            if (source.name == "Carrot" && flatTop)
                parts.RemoveAll(p => p.Material.name == "carrot_blast");
            // An empty part list would give zero bounds, so the code throws instead and lists
            // every renderer found, with its parent, active flag and mesh, to show why none
            // qualified.
            if (parts.Count == 0)
            {
                var renderers = source.GetComponentsInChildren<Renderer>(true);
                throw new InvalidOperationException("No usable item mesh: " + source.name + "; " +
                    string.Join("; ", renderers.Select(r => r.GetType().Name + ":" + r.name + " parent=" +
                        (r.transform.parent ? r.transform.parent.name : "root") + " active=" + r.gameObject.activeSelf +
                        " mesh=" + (r.GetComponent<MeshFilter>() && r.GetComponent<MeshFilter>().sharedMesh
                            ? r.GetComponent<MeshFilter>().sharedMesh.name : "none"))));
            }

            var b = PartBounds(parts);
            Quaternion orientation = Quaternion.identity;
            // Meat and greens that are taller than they are wide get a 90° turn about X so they
            // lie down. Mushrooms are always tilted 70°. Flat-top bundles are turned so that their
            // longest axis ends up along Z: a Y-longest item is rotated 90° about X, an X-longest
            // item 90° about Y.
            if (style is PileStyle.Meat or PileStyle.Greens &&
                b.size.y > Mathf.Max(b.size.x, b.size.z))
                orientation = Quaternion.Euler(90, 0, 0);
            if (style == PileStyle.Mushrooms) orientation = Quaternion.Euler(70, 0, 0);
            if (flatTop && style == PileStyle.Bundle)
                orientation = b.size.y >= Mathf.Max(b.size.x, b.size.z) ? Quaternion.Euler(90, 0, 0) :
                    b.size.x > b.size.z ? Quaternion.Euler(0, 90, 0) : Quaternion.identity;
            parts = TransformParts(parts, Matrix4x4.Rotate(orientation));

            // Bounds are measured again after rotating, because the axis-aligned box of the turned
            // parts differs from the original one.
            b = PartBounds(parts);
            float dimension = Mathf.Max(b.size.x, b.size.y, b.size.z);
            float targetSize = style switch
            {
                PileStyle.Bundle => flatTop ? 0.95f : 1.05f,
                PileStyle.Berries => 0.20f,
                PileStyle.Seeds => 0.18f,
                PileStyle.Meat => 0.40f,
                PileStyle.Eggs => 0.23f,
                PileStyle.Jars => 0.25f,
                PileStyle.Greens => 0.42f,
                PileStyle.Mushrooms => 0.34f,
                _ => source.name == "Carrot" ? 0.48f : 0.40f
            };
            // The largest side is scaled to targetSize, with a floor of 0.01 to avoid dividing by
            // zero. For example, a 0.8-tall meat item gets 0.40 / 0.8 = 0.5. Translate is applied
            // before Scale, so the item is first centered on the origin and then shrunk, which
            // means extents.y afterwards is the half-height above and below y = 0.
            float scale = targetSize / Mathf.Max(0.01f, dimension);
            Matrix4x4 correction = Matrix4x4.Scale(Vector3.one * scale) *
                                   Matrix4x4.Translate(-b.center);
            parts = TransformParts(parts, correction);
            Bounds itemBounds = PartBounds(parts);

            // itemBounds is centered on the origin, so the placement code lifts each copy by half
            // its height to sit it on the ground or tray.
            var placements = flatTop
                ? FlatPlacements(source.name, style, itemBounds, tray)
                : Placements(source.name, style, itemBounds, tray);
            var groups = new Dictionary<Material, List<CombineInstance>>();
            var unreadableGroups =
                new Dictionary<(Mesh Mesh, Matrix4x4 Pose), Material[]>();
            foreach (var pose in placements)
            foreach (var part in parts)
            {
                // CombineMeshes needs CPU read access to source meshes, so only readable meshes go
                // into the material groups.
                if (part.Mesh.isReadable)
                {
                    Add(groups, part, pose);
                    continue;
                }
                // Unreadable parts are keyed by mesh and final pose, so all submeshes of one mesh
                // at one copy collect into a single materials array indexed by submesh. Any
                // submesh without a material leaves a null slot.
                var key = (part.Mesh, pose * part.Matrix);
                if (!unreadableGroups.TryGetValue(key, out var materials))
                    unreadableGroups[key] = materials = new Material[part.Mesh.subMeshCount];
                materials[part.Submesh] = part.Material;
            }

            if (tray)
            {
                float traySupport = 0f;
                // Only flat-top trays get a support height: the highest copy top plus 0.025.
                // AddTray adds corner posts only when this exceeds the 0.125 rail top.
                if (flatTop)
                    foreach (var pose in placements)
                        traySupport =
                            Mathf.Max(traySupport,
                                PartBounds(TransformParts(parts, pose)).max.y + 0.025f);
                AddTray(groups, owned, style == PileStyle.Seeds ? .8f : 1.05f,
                    style == PileStyle.Seeds ? .68f : .85f, traySupport);
            }
            if (style == PileStyle.Bundle)
            {
                if (!flatTop) AddTie(groups, owned);
                else
                {
                    // The ties wrap the union of every copy's bounds, starting from the first pose
                    // and then growing to include the rest.
                    var all = PartBounds(TransformParts(parts, placements[0]));
                    foreach (var pose in placements.Skip(1))
                        all.Encapsulate(PartBounds(TransformParts(parts, pose)));
                    AddFlatTies(groups, owned, all);
                }
            }
            Emit(groups, target, owned);
            // Each unreadable mesh and pose becomes its own child, with the pose matrix split into
            // position (column 3), rotation and scale.
            foreach (var fallback in unreadableGroups)
            {
                var child = new GameObject(fallback.Key.Mesh.name) { layer = target.gameObject.layer };
                child.transform.SetParent(target, false);
                Matrix4x4 pose = fallback.Key.Pose;
                child.transform.localPosition = pose.GetColumn(3);
                child.transform.localRotation = pose.rotation;
                child.transform.localScale = pose.lossyScale;
                child.AddComponent<MeshFilter>().sharedMesh = fallback.Key.Mesh;
                child.AddComponent<MeshRenderer>().sharedMaterials = fallback.Value;
            }
            // The LODGroup is added after all children exist so that GetComponentsInChildren picks
            // up both the merged and the fallback renderers; the one LOD culls them below 1.5% of
            // screen height.
            var lodGroup = target.gameObject.AddComponent<LODGroup>();
            lodGroup.SetLODs([new LOD(.015f, target.GetComponentsInChildren<Renderer>())]);
            lodGroup.RecalculateBounds();
            return placements.Count;
        }

        /// <summary>
        /// Returns every submesh that has a material. Renderers come from the "attach" child when
        /// there is one, otherwise from the whole object, filtered to LOD 0 if the object has an
        /// LODGroup. If that filter leaves nothing, the method calls itself once with useLod off,
        /// and that call cannot recurse again.
        /// </summary>
        private static List<Part> Gather(GameObject source, List<Mesh> owned, bool useLod = true)
        {
            Transform attach = source.transform.Find("attach");
            Transform root = attach ? attach : source.transform;
            var parts = new List<Part>();
            var lodGroup = source.GetComponentInChildren<LODGroup>();
            var lodRenderers = useLod && lodGroup && lodGroup.GetLODs().Length > 0
                ? new HashSet<Renderer>(lodGroup.GetLODs()[0].renderers)
                : null;
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers and renderers under an inactive object between them and the
                // root are skipped; inactive objects are still visited because
                // GetComponentsInChildren is called with true.
                if (r is ParticleSystemRenderer ||
                    !ActiveBelow(r.transform, root)) continue;
                if (!attach && lodRenderers != null && !lodRenderers.Contains(r)) continue;
                Mesh mesh = null;
                if (r is MeshRenderer)
                {
                    var f = r.GetComponent<MeshFilter>();
                    if (f) mesh = f.sharedMesh;
                }
                else if (r is SkinnedMeshRenderer smr)
                {
                    mesh = new Mesh();
                    smr.BakeMesh(mesh);
                    owned.Add(mesh);
                }
                if (!mesh || mesh.vertexCount == 0) continue;
                // The matrix is relative to the source object even when the root is the attach
                // child, so the attach child's own offset is kept.
                Matrix4x4 m = source.transform.worldToLocalMatrix * r.transform.localToWorldMatrix;
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mesh.subMeshCount; i++)
                    if (i < mats.Length && mats[i])
                        parts.Add(new Part(mesh, i, mats[i], m));
            }
            return parts.Count == 0 && useLod ? Gather(source, owned, false) : parts;
        }

        /// <summary>
        /// Walks from node up to root, excluding root itself, and fails on the first object whose
        /// own active flag is off; the state of root and the objects above it is ignored.
        /// </summary>
        private static bool ActiveBelow(Transform node, Transform root)
        {
            for (Transform t = node; t && t != root; t = t.parent)
                if (!t.gameObject.activeSelf) return false;
            return true;
        }

        /// <summary>
        /// Returns new parts and leaves the input list unchanged, so callers can measure trial
        /// transforms, such as a single pose, without altering parts.
        /// </summary>
        private static List<Part> TransformParts(List<Part> parts, Matrix4x4 matrix)
            => parts.Select(p => new Part(p.Mesh, p.Submesh, p.Material, matrix * p.Matrix)).ToList();

        /// <summary>
        /// The random generator is seeded by the item name's stable hash, so a given item always
        /// gets the same layout; inserting or reordering Noise calls changes every layout.
        /// </summary>
        private static List<Matrix4x4> Placements(string item, PileStyle style, Bounds bounds, bool tray)
        {
            var random = new System.Random(item.GetStableHashCode());
            float Noise(float range) => (float)(random.NextDouble() * 2 - 1) * range;
            var poses = new List<Matrix4x4>();
            bool birch = item == "BirchSeeds" || item == "Acorn";
            int count = birch ? 12 : item == "Carrot" ? 50 : style switch
            {
                PileStyle.Bundle => 14, PileStyle.Berries => 48, PileStyle.Seeds => 42,
                PileStyle.Meat => 16, PileStyle.Eggs => 24, PileStyle.Jars => 12, PileStyle.Greens => 26, _ => 32
            };
            if (style == PileStyle.Bundle)
            {
                // Golden-angle spiral (2.3999631 rad, about 137.5°). A radius of
                // 0.19·sqrt((i+0.5)/count) spreads the 14 upright copies evenly over a disc.
                for (int i = 0; i < count; i++)
                {
                    float angle = i * 2.3999631f;
                    float radius = .19f * Mathf.Sqrt((i + .5f) / count);
                    var pos = new Vector3(Mathf.Cos(angle) * radius, bounds.extents.y + .01f + Noise(.025f),
                        Mathf.Sin(angle) * radius);
                    var rot = Quaternion.Euler(Noise(8), i * 137.5f, Noise(8));
                    poses.Add(Matrix4x4.TRS(pos, rot, Vector3.one * (1 + Noise(.07f))));
                }
                return poses;
            }
            if (style is PileStyle.Jars or PileStyle.Eggs)
            {
                // Grid layout: jars use 4 columns × 3 rows and eggs 6 × 4, at 0.15 spacing in X
                // and 0.16 in Z, centered on the origin. The copies sit 0.075 up, so they clear
                // the tray base whether or not a tray is present.
                int columns = style == PileStyle.Jars ? 4 : 6;
                int rows = count / columns;
                for (int i = 0; i < count; i++)
                {
                    var pos = new Vector3((i % columns - (columns - 1) / 2f) * .15f + Noise(.008f),
                        .075f + bounds.extents.y, (i / columns - (rows - 1) / 2f) * .16f + Noise(.008f));
                    poses.Add(Matrix4x4.TRS(pos, Quaternion.Euler(Noise(4), Noise(180), Noise(4)), Vector3.one));
                }
                return poses;
            }
            // Stacked rings, from the bottom outward. Each ring's radius shrinks by 31% per level,
            // so ring 2 spans 0.38 of radiusBase. For example, default ring 1, copy 0: 0.40 × 0.69
            // × sqrt(0.3/10) ≈ 0.048 from the center.
            int[] rings = birch ? [7, 4, 1] : item == "Carrot" ? [28, 16, 6] : style switch
            {
                PileStyle.Seeds => [24, 12, 6], PileStyle.Berries => [25, 16, 7], PileStyle.Meat => [9, 5, 2],
                PileStyle.Greens => [15, 8, 3],
                _ => [18, 10, 4]
            };
            float radiusBase = birch ? .18f : item == "Carrot" ? .36f : style switch
            {
                PileStyle.Seeds => .26f, PileStyle.Meat => .32f, PileStyle.Berries => .35f, _ => .40f
            };
            // The vertical step between rings is 60% of the item height, clamped per style. For
            // example, a 0.1-tall meat item gives 0.06, which is raised to the 0.07 minimum;
            // carrots always use 0.065.
            float ringGap = item == "Carrot" ? .065f :
                style is PileStyle.Meat or PileStyle.Seeds
                    ? Mathf.Clamp(bounds.size.y * .6f, style == PileStyle.Seeds ? .05f : .07f, .15f)
                    : style == PileStyle.Greens
                        ? Mathf.Clamp(bounds.size.y * .6f, .025f, .15f)
                    : Mathf.Clamp(bounds.size.y * .6f, .07f, .15f);
            // The tray lifts the base to 0.075, above the 0.05 bottom planks.
            float y0 = (tray ? .075f : .01f) + bounds.extents.y;
            for (int ring = 0; ring < rings.Length; ring++)
                for (int i = 0; i < rings[ring]; i++)
                {
                    float angle = i * 2.3999631f + ring * .8f;
                    float radius = radiusBase * (1 - ring * .31f) * Mathf.Sqrt((i + .3f) / rings[ring]);
                    var pos = new Vector3(Mathf.Cos(angle) * radius + Noise(.012f), y0 + ring * ringGap + Noise(.008f),
                        Mathf.Sin(angle) * radius + Noise(.012f));
                    // Meat and seed piles are squeezed to 75% in Z, which makes them oval.
                    if (style is PileStyle.Meat or PileStyle.Seeds)
                        pos.z *= .75f;
                    var rot = Quaternion.Euler(Noise(style == PileStyle.Meat ? 6 : 10), Noise(180),
                        Noise(style == PileStyle.Meat ? 6 : 10));
                    poses.Add(Matrix4x4.TRS(pos, rot, Vector3.one * (1 + Noise(.06f))));
                }
            return poses;
        }

        /// <summary>
        /// A different seed from Placements, so flat layouts vary independently of the round ones.
        /// Copies are laid in layers of rows × columns. With the listed counts each layer fills
        /// whole rows; for example, multilayered carrots give 60 / 3 = 20 per layer, which with 5
        /// columns makes 4 rows.
        /// </summary>
        private static List<Matrix4x4> FlatPlacements(string item, PileStyle style, Bounds bounds, bool tray)
        {
            var random = new System.Random((item + "_Flat").GetStableHashCode());
            float Noise(float range) => (float)(random.NextDouble() * 2 - 1) * range;
            bool birch = item == "BirchSeeds" || item == "Acorn";
            // Multiple layers with more jitter are used only without a tray and for non-bundles;
            // otherwise the layout is a tidy 2-layer grid.
            bool multilayered = !tray && style != PileStyle.Bundle;
            int count = birch ? 12 : item == "Carrot" ? 60 : style switch
            {
                PileStyle.Bundle => 16, PileStyle.Berries => 48, PileStyle.Seeds => 42,
                PileStyle.Meat => 16, PileStyle.Eggs => 24, PileStyle.Jars => 12, PileStyle.Greens => 48, _ => 32
            };
            int columns = birch ? 3 : item == "Carrot" ? 5 : style == PileStyle.Seeds ? 7 :
                style == PileStyle.Jars ? 3 : 4;
            int layers = multilayered && (item == "Carrot" || style is PileStyle.Greens or PileStyle.Berries) ? 3 : 2;
            int perLayer = count / layers;
            int rows = perLayer / columns;
            float length = style == PileStyle.Seeds ? .55f : style == PileStyle.Bundle ? .52f :
                tray ? .6f : .7f;
            float width = style == PileStyle.Seeds ? .4f : style == PileStyle.Bundle ? .2f :
                !tray ? .68f : .44f;
            // The spacing between layers is a fraction of the item height, clamped per style, so
            // the layers overlap and nest rather than stacking full heights.
            float flatItemHeight = Mathf.Clamp(bounds.size.y * (multilayered ? .53f : .65f),
                style == PileStyle.Seeds ? .045f : style == PileStyle.Greens ? .05f : .06f, .18f);
            var rotations = new Quaternion[count];
            var scales = new float[count];
            var heights = new float[count];
            // All rotations and scales are drawn before any positions, so the noise order is
            // fixed. The height is the vertical size of the rotated, scaled item box, taken from
            // the Y row of the rotation matrix applied to the absolute extents.
            for (int i = 0; i < count; i++)
            {
                float noise = multilayered ? item == "Carrot" ? 7f : 20f : 4f;
                rotations[i] = Quaternion.Euler(Noise(noise),
                    style == PileStyle.Bundle ? Noise(3f) : Noise(180f), Noise(noise));
                scales[i] = 1f + Noise(multilayered ? .07f : .035f);
                Matrix4x4 r = Matrix4x4.Rotate(rotations[i]);
                heights[i] = 2f * scales[i] *
                    (Mathf.Abs(r.m10) * bounds.extents.x +
                     Mathf.Abs(r.m11) * bounds.extents.y +
                     Mathf.Abs(r.m12) * bounds.extents.z);
            }
            var poses = new List<Matrix4x4>();
            for (int i = 0; i < count; i++)
            {
                // Consecutive indices fill one layer before the next, and row by row within a
                // layer.
                int layer = i / perLayer;
                int indexInLayer = i % perLayer;
                int row = indexInLayer / columns;
                float cornerNarrowing = multilayered && (row == 0 || row == rows - 1) ? .78f : 1f;
                // The column index is shifted ±0.2 on alternating row and layer parity to stagger
                // the copies, then mapped to about −0.5…0.5 and scaled by length. In multilayered
                // piles the first and last rows are narrowed to 78%. The lateral value goes into X
                // and the longitudinal value, which depends on the row, into Z.
                float lateral = ((indexInLayer % columns +
                    ((row + layer) % 2 == 0 ? .2f : -.2f)) /
                    (columns - 1f) - .5f) * length * cornerNarrowing +
                    Noise(multilayered ? .038f : .012f);
                float longitudinal = ((float)row / (rows - 1) - .5f) * width +
                    Noise(multilayered ? .035f : .012f);
                // Half the rotated height puts each copy's bottom on the base (0.065 with a tray,
                // 0.01 without), and each layer above adds flatItemHeight.
                float y = (tray ? .065f : .01f) + heights[i] * .5f + layer * flatItemHeight +
                    Noise(multilayered ? .015f : .004f);
                // Each multilayered layer is turned a further 11° about Y so that the copies don't
                // sit directly over those below.
                if (multilayered)
                {
                    Vector3 layerPosition =
                        Quaternion.Euler(0f, layer * 11f, 0f) * new Vector3(lateral, 0f, longitudinal);
                    lateral = layerPosition.x;
                    longitudinal = layerPosition.z;
                }
                poses.Add(Matrix4x4.TRS(new Vector3(lateral, y, longitudinal), rotations[i], Vector3.one * scales[i]));
            }
            return poses;
        }

        /// <summary>
        /// Two thin rope rings sit at 40% of the Z half-depth on either side of the stack center.
        /// The torus is modeled flat in XZ; the 90° X turn maps its local Z onto Y, so the scale of
        /// extents / 0.22 makes the ring's half-widths equal the stack's X and Y extents.
        /// </summary>
        private static void AddFlatTies(Dictionary<Material, List<CombineInstance>> groups,
            List<Mesh> owned, Bounds bounds)
        {
            Material rope = PrefabManager.Cache.GetPrefab<Material>("rope") ?? WoodMaterial();
            var tie = Torus(.22f, .008f);
            owned.Add(tie);
            var part = new Part(tie, 0, rope, Matrix4x4.identity);
            foreach (float z in new[] { -.4f, .4f })
                Add(groups, part, Matrix4x4.TRS(bounds.center + Vector3.forward * bounds.extents.z * z,
                    Quaternion.Euler(90, 0, 0), new Vector3(bounds.extents.x / .22f, 1,
                        bounds.extents.y / .22f)));
        }

        /// <summary>
        /// Copies are grouped by material reference; the final transform is the copy pose applied
        /// after the part's own matrix.
        /// </summary>
        private static void Add(Dictionary<Material, List<CombineInstance>> groups, Part part, Matrix4x4 pose)
        {
            if (!groups.TryGetValue(part.Material, out var list))
                groups[part.Material] = list = [];
            list.Add(new CombineInstance
            {
                mesh = part.Mesh,
                subMeshIndex = part.Submesh,
                transform = pose * part.Matrix
            });
        }

        /// <summary>
        /// Takes the material from the first MeshRenderer on the "New" child of the wood_pole
        /// prefab; it also serves as the fallback when no rope material is cached.
        /// </summary>
        private static Material WoodMaterial() =>
            PrefabManager.Instance.GetPrefab("wood_pole").transform.Find("New").GetComponent<MeshRenderer>().sharedMaterial;

        /// <summary>
        /// All tray pieces are scaled copies of one unit cube. The five bottom planks are each
        /// width/5 − 0.005 wide, so thin gaps show between them. For example, width 1.05 puts their
        /// centers at −0.42, −0.21, 0, 0.21 and 0.42.
        /// </summary>
        private static void AddTray(Dictionary<Material, List<CombineInstance>> groups, List<Mesh> owned,
            float width, float depth, float stackHeight = 0f)
        {
            var cube = Cube();
            owned.Add(cube);
            var part = new Part(cube, 0, WoodMaterial(), Matrix4x4.identity);
            void Plank(Vector3 position, Vector3 size) =>
                Add(groups, part, Matrix4x4.TRS(position, Quaternion.identity, size));
            // Bottom planks and side rails, plus corner posts for tall stacks.
            for (int i = 0; i < 5; i++)
                Plank(new Vector3((i - 2) * width / 5f, .025f, 0), new Vector3(width / 5f - .005f, .05f, depth));
            // The rails span y 0.025 to 0.125 and overlap the bottom planks. The front and back
            // rails are 0.05 longer than the width so they cover the ends of the side rails.
            Plank(new Vector3(0, .075f, depth / 2), new Vector3(width + .05f, .1f, .035f));
            Plank(new Vector3(0, .075f, -depth / 2), new Vector3(width + .05f, .1f, .035f));
            Plank(new Vector3(width / 2, .075f, 0), new Vector3(.035f, .1f, depth));
            Plank(new Vector3(-width / 2, .075f, 0), new Vector3(.035f, .1f, depth));
            // Each post rises from the ground to stackHeight at one of the four tray corners.
            if (stackHeight > .125f)
                foreach (float x in new[] { -width / 2, width / 2 })
                    foreach (float z in new[] { -depth / 2, depth / 2 })
                        Plank(new Vector3(x, stackHeight * .5f, z), new Vector3(.045f, stackHeight, .045f));
        }

        /// <summary>
        /// A single thicker ring is raised to 0.4 and lies flat in XZ, circling the upright bundle.
        /// </summary>
        private static void AddTie(Dictionary<Material, List<CombineInstance>> groups, List<Mesh> owned)
        {
            Material rope = PrefabManager.Cache.GetPrefab<Material>("rope") ?? WoodMaterial();
            var tie = Torus(.22f, .012f);
            owned.Add(tie);
            Add(groups, new Part(tie, 0, rope, Matrix4x4.identity), Matrix4x4.Translate(new Vector3(0, .4f, 0)));
        }

        /// <summary>
        /// Each material group is merged into one mesh; mergeSubMeshes yields a single submesh, and
        /// the 32-bit index format lets the vertex count exceed 65,535.
        /// </summary>
        private static void Emit(Dictionary<Material, List<CombineInstance>> groups, Transform target,
            List<Mesh> owned)
        {
            foreach (var group in groups)
            {
                var mesh = new Mesh
                    { name = target.parent.name + "_" + group.Key.name, indexFormat = IndexFormat.UInt32 };
                owned.Add(mesh);
                mesh.CombineMeshes(group.Value.ToArray(), true, true);
                // A group that merges to no vertices raises an error instead of adding an empty
                // renderer.
                if (mesh.vertexCount == 0) throw new InvalidOperationException("Mesh combination produced no vertices.");
                mesh.RecalculateBounds();
                var child = new GameObject(group.Key.name) { layer = target.gameObject.layer };
                child.transform.SetParent(target, false);
                child.AddComponent<MeshFilter>().sharedMesh = mesh;
                child.AddComponent<MeshRenderer>().sharedMaterial = group.Key;
            }
        }

        /// <summary>
        /// Returns the axis-aligned bounds, in root space, of every mesh filter under visual. Only
        /// meshes and matrices matter here; the submesh and material are filled in just to fit the
        /// Part type.
        /// </summary>
        internal static Bounds BoundsIn(Transform visual, Transform root)
        {
            var parts = new List<Part>();
            foreach (var f in visual.GetComponentsInChildren<MeshFilter>(true))
                parts.Add(new Part(f.sharedMesh, 0, f.GetComponent<MeshRenderer>().sharedMaterial,
                    root.worldToLocalMatrix * f.transform.localToWorldMatrix));
            return PartBounds(parts);
        }

        /// <summary>
        /// Transforms the eight corners of each mesh's local bounds box. Bits 0, 1 and 2 of i
        /// choose the −/+ side on X, Y and Z. An empty list returns a zero-size box at the origin.
        /// </summary>
        private static Bounds PartBounds(List<Part> parts)
        {
            bool first = true;
            Bounds b = default;
            foreach (var p in parts)
            {
                var local = p.Mesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    var corner = p.Matrix.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                    if (first) { b = new Bounds(corner, Vector3.zero); first = false; }
                    else b.Encapsulate(corner);
                }
            }
            return b;
        }

        /// <summary>
        /// A unit cube centered on the origin with 4 separate vertices per face, 24 in all, so that
        /// RecalculateNormals gives flat faces and each face maps the full 0–1 UV square.
        /// </summary>
        private static Mesh Cube()
        {
            var mesh = new Mesh { name = "MorePiles_tray_plank" };
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var tri = new List<int>();
            void Face(Vector3 a, Vector3 c, Vector3 d, Vector3 e)
            {
                int i = v.Count;
                v.AddRange([a, c, d, e]);
                uv.AddRange([Vector2.zero, Vector2.right, Vector2.one, Vector2.up]);
                tri.AddRange([i, i + 1, i + 2, i, i + 2, i + 3]);
            }
            Face(new Vector3(-.5f, -.5f, .5f), new Vector3(.5f, -.5f, .5f), new Vector3(.5f, .5f, .5f), new Vector3(-.5f, .5f, .5f));
            Face(new Vector3(.5f, -.5f, -.5f), new Vector3(-.5f, -.5f, -.5f), new Vector3(-.5f, .5f, -.5f), new Vector3(.5f, .5f, -.5f));
            Face(new Vector3(.5f, -.5f, .5f), new Vector3(.5f, -.5f, -.5f), new Vector3(.5f, .5f, -.5f), new Vector3(.5f, .5f, .5f));
            Face(new Vector3(-.5f, -.5f, -.5f), new Vector3(-.5f, -.5f, .5f), new Vector3(-.5f, .5f, .5f), new Vector3(-.5f, .5f, -.5f));
            Face(new Vector3(-.5f, .5f, .5f), new Vector3(.5f, .5f, .5f), new Vector3(.5f, .5f, -.5f), new Vector3(-.5f, .5f, -.5f));
            Face(new Vector3(-.5f, -.5f, -.5f), new Vector3(.5f, -.5f, -.5f), new Vector3(.5f, -.5f, .5f), new Vector3(-.5f, -.5f, .5f));
            mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.SetTriangles(tri, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// A ring in the XZ plane centered on the origin, with a (rings+1) × (sides+1) vertex grid.
        /// The duplicated seam vertices let the UVs wrap; U repeats 4 times around the ring. 32 × 6
        /// quads give 384 triangles, and the outer radius is radius + tube.
        /// </summary>
        private static Mesh Torus(float radius, float tube)
        {
            const int rings = 32, sides = 6;
            var vertices = new Vector3[(rings + 1) * (sides + 1)];
            var uv = new Vector2[vertices.Length];
            var tri = new List<int>();
            for (int ring = 0; ring <= rings; ring++)
                for (int side = 0; side <= sides; side++)
                {
                    float u = ring * Mathf.PI * 2f / rings;
                    float t = side * Mathf.PI * 2f / sides;
                    int index = ring * (sides + 1) + side;
                    vertices[index] = new Vector3(
                        (radius + tube * Mathf.Cos(t)) * Mathf.Cos(u),
                        tube * Mathf.Sin(t), (radius + tube * Mathf.Cos(t)) * Mathf.Sin(u));
                    uv[index] = new Vector2(ring / (float)rings * 4, side / (float)sides);
                    if (ring < rings && side < sides)
                        tri.AddRange([index, index + sides + 1, index + 1, index + 1, index + sides + 1, index + sides + 2]);
                }
            var mesh = new Mesh { name = "MorePiles_bundle_tie", vertices = vertices, uv = uv, triangles = tri.ToArray() };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
