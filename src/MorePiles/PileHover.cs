using UnityEngine;

namespace MorePiles
{
    /// <summary>
    /// The hover name and text of a placed pile. The fields are public so that Instantiate carries
    /// them from the prefab onto each placed pile.
    /// </summary>
    internal sealed class PileHover : MonoBehaviour, Hoverable
    {
        public string ItemToken;
        public bool HasTray;
        public bool FlatTop;

        public string GetHoverName() => Localization.instance.Localize(ItemToken + (FlatTop ? " flat pile" : " pile"));

        public string GetHoverText() => GetHoverName() + Localization.instance.Localize(
            $"\nStores {PileDefinition.Capacity} {ItemToken}" + (HasTray ? "\nOn a wooden tray (2 $item_wood)" : ""));
    }
}
