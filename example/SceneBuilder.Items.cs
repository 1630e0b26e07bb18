namespace Example
{
    public partial class SceneBuilder
    {
        /// <summary>The rigid item manager with its prefabs, the prop chunks with their trees, and the hand's setup.</summary>
        private void BuildItems()
        {
        }
    }
}
