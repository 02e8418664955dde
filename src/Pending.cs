namespace ValheimCraftFromContainers
{
    /// <summary>A resource amount still to be taken from containers after vanilla consumption.</summary>
    internal class Pending
    {
        public string Name;
        public int Quality;
        /// <summary>
        /// The amount still missing after the inventory is used, measured before vanilla
        /// consumption; always positive when stored.
        /// </summary>
        public int Amount;
    }
}
