using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using LORRIVEX;
using StandIn;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using MouseButton = StandIn.MouseButton;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each test gets a fresh scene from the example's scene builder and its own save folder.
    /// </summary>
    public abstract class SceneTest : IDisposable
    {
        protected readonly SceneBuilder scene;
        /// <summary>
        /// A unique folder per test keeps one test's saves out of another's.
        /// </summary>
        private readonly string saveFolder = Path.Combine(Path.GetTempPath(), "lorrivex-tests-" + Guid.NewGuid().ToString("N"));

        protected SceneTest()
        {
            // Host is static and shared, so it is reset before the scene is built, and test
            // parallelization is disabled for the assembly.
            Host.Reset();
            Host.SetPersistentDataPath(saveFolder);
            scene = SceneBuilder.Build();
        }

        /// <summary>Runs until the player, the children and the hostile creatures exist and the children follow.</summary>
        protected void StartGame()
        {
            // Four frames must be enough for startup; the asserts fail here if a change makes it
            // slower.
            Host.Run(4);
            Assert.True(scene.playerController.IsPossessing);
            Assert.Equal(SceneBuilder.ChildCountStart, Children().Length);
            Assert.Equal(3, scene.hostileCreatures.handles.Length);
        }

        protected static void Tap(Key key)
        {
            Host.Press(key);
            Host.Run(1);
            Host.Release(key);
            Host.Run(1);
        }

        protected static void Click(MouseButton button)
        {
            Host.PressMouse(button);
            Host.Run(1);
            Host.ReleaseMouse(button);
            Host.Run(1);
        }

        /// <summary>The living children, found by walking the stable indices.</summary>
        protected Handle[] Children()
        {
            // Only stable indices 0 to 255 are scanned, so a child at a higher index would be
            // missed.
            return Enumerable.Range(0, 256)
                .Select(i => new Handle { stableIndex = (ushort)i })
                .Where(h => scene.lorrivex.GetTemplateFromHandle(h) == scene.childTemplate)
                .ToArray();
        }

        /// <summary>Saves or loads slot "slot" through the WorldSerializer, stepping until it answers.</summary>
        protected bool? SaveOrLoad(bool save)
        {
            bool? result = null;
            if (save) scene.worldSerializer.Save("slot", ok => result = ok);
            else scene.worldSerializer.Load("slot", ok => result = ok);
            // At most five steps of 0.1 s; the result stays null if the serializer has not
            // answered by then.
            for (int i = 0; i < 5 && result == null; i++) Host.Step(0.1f);
            return result;
        }

        /// <summary>The log lines written while <paramref name="run"/> runs, of one type or of all.</summary>
        protected static List<string> CollectLog(Action run, LogType? only = null)
        {
            var log = new List<string>();
            // With no type given, every line is kept.
            Application.LogCallback collect = (text, stack, type) => { if (only == null || type == only) log.Add(text); };
            Application.logMessageReceived += collect;
            try
            {
                run();
            }
            finally
            {
                // Detached in finally so a failing run does not leave the handler on the static
                // event for later tests.
                Application.logMessageReceived -= collect;
            }

            return log;
        }

        public void Dispose()
        {
            Host.Reset();
            // The folder exists only if a test saved, and Directory.Delete throws on a missing
            // folder.
            if (Directory.Exists(saveFolder))
            {
                Directory.Delete(saveFolder, true);
            }
        }
    }
}
