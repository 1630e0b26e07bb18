namespace Example
{
    public partial class SceneBuilder
    {
        /// <summary>The axe and the shovel on the player, a tree definition with its chopped items, the grid helper, and grass.</summary>
        private void BuildTools()
        {
        }
    }
}
