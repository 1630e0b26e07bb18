namespace Example
{
    public partial class SceneBuilder
    {
        /// <summary>A bed station with its template.</summary>
        private void BuildStations()
        {
        }
    }
}
