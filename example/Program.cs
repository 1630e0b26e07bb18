using System;
using System.IO;
using Example;
using StandIn;
using UnityEngine;

// The start: builds the scene and runs it frame after frame, as the Unity player would, printing what the game shows.
Host.SetPersistentDataPath(Path.Combine(Path.GetTempPath(), "lorrivex-example"));
SceneBuilder scene = SceneBuilder.Build();

void Print(string label)
{
    Console.WriteLine(
        $"[{label}] t={Time.time,6:F1}s day {scene.dayManager.Day} {scene.dayManager.CurrentTimeOfDay,5:F2}h  " +
        $"_SkyTint={Shader.GetGlobalColor(Constants.skyTintID)} _FogColor={Shader.GetGlobalColor(Constants.fogColorID)} " +
        $"_AtmosphereThickness={Shader.GetGlobalFloat(Constants.atmosphereThicknessID):F3} " +
        $"_GlobalWindSpeed1={Shader.GetGlobalFloat(Constants.globalWindSpeed1ID):F2} sun={scene.skyManager.sunLight.transform.eulerAngles}");
}

const float frame = 1f / 5f;
for (int second = 0; second <= 600; second++)
{
    if (second % 100 == 0)
    {
        Print("day");
    }

    Host.Run(5, frame);
}

bool? saved = null;
scene.worldSerializer.Save("example", ok => saved = ok);
Host.Step(frame);
Console.WriteLine($"[save] day state saved: {saved}");

scene.dayManager.SetDaytimeTarget(false);
Host.Run(5 * 150, frame);
Print("night");

scene.dayManager.SetDaytimeTarget(false, instant: true);
Print("new day");

bool? loaded = null;
scene.worldSerializer.Load("example", ok => loaded = ok);
Host.Step(frame);
Console.WriteLine($"[load] day state loaded: {loaded}");
Print("loaded");
