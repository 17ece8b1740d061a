/*
 * Turns a PileDefinition and a source item prefab into a buildable storage pile. It clones the
 * game's wood_stack, strips its children and colliders, generates new pile meshes, and sizes a box
 * collider and snap points from the mesh bounds. It then sets up the Piece, WearNTear and hover
 * components so that dismantling returns the stored items. Flat-top variants are registered only
 * as prefabs under their own category, while the others become hammer pieces. The result is a
 * PileEntry that records the prefab and its geometry.
 */
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MorePiles
{
    /// <summary>
    /// Holds the result of one successful Build. Bounds is measured in the root prefab's local
    /// space.
    /// </summary>
    internal sealed class PileEntry
    {
        internal PileDefinition Definition;
        internal GameObject Prefab; internal Bounds Bounds; internal int VisibleItems;
    }

    internal sealed class PileBuilder
    {
        internal PileEntry Build(PileDefinition definition, GameObject source)
        {
            ItemDrop drop = source.GetComponent<ItemDrop>();
            // Cloning wood_stack supplies the Piece, WearNTear and ZNetView components that the
            // code below edits in place.
            GameObject root = PrefabManager.Instance.CreateClonedPrefab(definition.PrefabName, "wood_stack");
            if (!root) throw new InvalidOperationException("Could not clone vanilla wood_stack.");
            // Collects meshes made during generation so that, if any step throws, the catch block
            // can destroy them together with the half-built root before rethrowing.
            List<Mesh> owned = new();
            try
            {
                // Children are copied to an array first because destroying them while walking the
                // transform would change the list being walked.
                foreach (Transform child in root.transform.Cast<Transform>().ToArray()) UnityEngine.Object.DestroyImmediate(child.gameObject);
                foreach (var collider in root.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(collider);

                GameObject visual = new("MorePiles_visual");
                visual.transform.SetParent(root.transform, false);
                root.layer = visual.layer = LayerMask.NameToLayer("piece");
                int visible = PileGeometry.Build(source, definition.Style, definition.HasTray, visual.transform, owned, definition.FlatTop);
                Bounds bounds = PileGeometry.BoundsIn(visual.transform, root.transform);
                // A squared size below 0.01 means generation produced almost nothing, for example
                // no visible item meshes.
                if (bounds.size.sqrMagnitude < 0.01f) throw new InvalidOperationException("Empty pile geometry.");
                BoxCollider solid = root.AddComponent<BoxCollider>();
                // The minimum sizes keep a very flat or narrow pile clickable and solid.
                solid.center = bounds.center; solid.size = new Vector3(Mathf.Max(0.2f, bounds.size.x), Mathf.Max(0.12f, bounds.size.y), Mathf.Max(0.2f, bounds.size.z));
                if (definition.FlatTop && !definition.HasTray)
                {
                    // The collider is lowered so that things placed on a flat pile sit slightly
                    // into it. With bounds 1.0 high in Heap style the height becomes 0.78, and the
                    // center drops by 0.11 so the bottom stays where it was.
                    float height = Mathf.Max(0.12f, bounds.size.y * (definition.Style == PileStyle.Bundle ? 0.92f : 0.78f));
                    solid.center += Vector3.down * (solid.size.y - height) * 0.5f;
                    solid.size = new Vector3(solid.size.x, height, solid.size.z);
                }

                Piece piece = root.GetComponent<Piece>();
                piece.m_name = drop.m_itemData.m_shared.m_name + (definition.FlatTop ? " flat pile" : " pile");
                piece.m_description = $"Stores {PileDefinition.Capacity} {drop.m_itemData.m_shared.m_name}. Dismantle with the hammer to recover them.";
                piece.m_icon = drop.m_itemData.GetIcon(); piece.m_enabled = true;
                piece.m_category = Piece.PieceCategory.Misc;
                piece.m_usage = Piece.UsageTagFlags.CreativeNoCost | Piece.UsageTagFlags.Storage | Piece.UsageTagFlags.ModAny;
                piece.m_craftingStation = null; piece.m_groundPiece = piece.m_groundOnly = piece.m_cultivatedGroundOnly = false;
                piece.m_notOnWood = piece.m_notOnFloor = piece.m_noInWater = piece.m_waterPiece = false;
                piece.m_clipGround = true; piece.m_clipEverything = false; piece.m_noClipping = false;
                piece.m_spaceRequirement = 0; piece.m_comfort = 0; piece.m_canBeRemoved = true;
                piece.m_allowedInDungeons = piece.m_allowedInDeepSnow = true; piece.m_returnResourceHeightOffset = Mathf.Min(bounds.size.y + 0.2f, 1f);
                piece.m_destroyedLootPrefab = null;
                // Because m_recover is set, dismantling gives back the full stack and any tray wood.
                var resources = new List<Piece.Requirement> { Requirement(drop, PileDefinition.Capacity) };
                if (definition.HasTray)
                {
                    ItemDrop tray = PrefabManager.Instance.GetPrefab("Wood").GetComponent<ItemDrop>();
                    resources.Add(Requirement(tray, 2)); piece.m_description += " Includes a wooden tray (2 Wood, also recovered).";
                }
                piece.m_resources = resources.ToArray();

                WearNTear wear = root.GetComponent<WearNTear>();
                // Setting the damage-state models to null keeps the stock wood models from being
                // shown as the pile wears.
                wear.m_new = wear.m_worn = wear.m_broken = wear.m_wet = null;
                wear.m_snow = wear.m_snowWorn = wear.m_snowBroken = null;
                wear.m_noRoofWear = wear.m_noSupportWear = true; wear.m_supports = true; wear.m_health = 100;
                wear.m_autoCreateFragments = false; wear.m_fragmentRoots = Array.Empty<GameObject>();
                // A persistent ZNetView keeps placed piles saved in the world.
                root.GetComponent<ZNetView>().m_persistent = true;
                PileHover hover = root.AddComponent<PileHover>();
                hover.ItemToken = drop.m_itemData.m_shared.m_name; hover.HasTray = definition.HasTray; hover.FlatTop = definition.FlatTop;

                // The Bottom and Top points follow the adjusted collider, while the four side
                // points lie on the mesh bounds at height zero.
                Vector3 center = solid.center; float bottom = center.y - solid.size.y * 0.5f, top = center.y + solid.size.y * 0.5f;
                Snap(root.transform, new Vector3(center.x, bottom, center.z), "Bottom");
                Snap(root.transform, new Vector3(bounds.min.x, 0, 0), "snap"); Snap(root.transform, new Vector3(bounds.max.x, 0, 0), "snap");
                Snap(root.transform, new Vector3(0, 0, bounds.min.z), "snap"); Snap(root.transform, new Vector3(0, 0, bounds.max.z), "snap");
                Snap(root.transform, new Vector3(center.x, top, center.z), "Top");
                if (definition.FlatTop)
                {
                    // Flat variants are not added through AddPiece, so they only join the hammer
                    // if other code does this.
                    piece.m_category = PieceManager.Instance.AddPieceCategory("More Piles");
                    PrefabManager.Instance.AddPrefab(new CustomPrefab(root, false));
                }
                else if (!PieceManager.Instance.AddPiece(new CustomPiece(root, "Hammer", false) { Category = "More Piles", Usage = new[] { "Stacks", "Storage", "Decor" } }))
                    throw new InvalidOperationException("PieceManager rejected the pile.");
                return new PileEntry { Definition = definition, Prefab = root, Bounds = bounds, VisibleItems = visible };
            }
            catch { UnityEngine.Object.DestroyImmediate(root); foreach (Mesh mesh in owned) UnityEngine.Object.DestroyImmediate(mesh); throw; }
        }

        /// <summary>
        /// m_recover makes the full amount come back when the piece is dismantled.
        /// </summary>
        private static Piece.Requirement Requirement(ItemDrop item, int amount) =>
            new() { m_resItem = item, m_amount = amount, m_amountPerLevel = 0, m_recover = true };
        private static void Snap(Transform parent, Vector3 position, string name = "snap")
        {
            // The "snappoint" tag marks this child as a snap point for the building system.
            GameObject point = new(name) { tag = "snappoint" }; point.transform.SetParent(parent, false); point.transform.localPosition = position;
        }
    }
}
