namespace Example
{
    public partial class SceneBuilder
    {
        /// <summary>Wolf Mama with her Animator and idle behaviours, the names canvas with its label prefab, and a character with a face.</summary>
        private void BuildWolfNamesAndFaces()
        {
        }
    }
}
