namespace Example
{
    public partial class SceneBuilder
    {
        /// <summary>The player's tools, the pause book prefab, Wolf Mama, the 3D movie manager and the crosshair.</summary>
        private void BuildPlayerActions()
        {
        }
    }
}
