namespace Example
{
    public partial class SceneBuilder
    {
        /// <summary>A couple of build parts (a wall and a bed station part) and the blueprint and mallet tools on the player.</summary>
        private void BuildBuildParts()
        {
        }
    }
}
