namespace Example
{
    public partial class SceneBuilder
    {
        /// <summary>A well with its LogicData, the empty and water bucket prefabs, and a commandable log.</summary>
        private void BuildPickupWork()
        {
        }
    }
}
