using System;
using System.IO;
using Example;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each test gets a fresh scene from the example's scene builder and its own save folder.
    /// </summary>
    public abstract class SceneTest : IDisposable
    {
        protected readonly SceneBuilder scene;
        private readonly string saveFolder = Path.Combine(Path.GetTempPath(), "lorrivex-tests-" + Guid.NewGuid().ToString("N"));

        protected SceneTest()
        {
            Host.Reset();
            Host.SetPersistentDataPath(saveFolder);
            scene = SceneBuilder.Build();
        }

        public void Dispose()
        {
            Host.Reset();
            if (Directory.Exists(saveFolder))
            {
                Directory.Delete(saveFolder, true);
            }
        }
    }
}
