namespace MorePiles
{
    /// <summary>How a pile lays out its items, and whether it stands on a tray.</summary>
    internal enum PileStyle { Heap, Greens, Bundle, Berries, Mushrooms, Seeds, Eggs, Jars, Meat }
}
