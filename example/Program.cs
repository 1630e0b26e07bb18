using System;
using System.IO;
using Example;
using LORRIVEX;
using StandIn;
using UnityEngine;
using UnityEngine.InputSystem;
using MouseButton = StandIn.MouseButton;

// The start: builds the scene and runs it frame after frame, as the Unity player would, printing what the game shows.
Host.SetPersistentDataPath(Path.Combine(Path.GetTempPath(), "lorrivex-example"));
SceneBuilder scene = SceneBuilder.Build();
const float frame = 1f / 5f;

void PrintDay(string label)
{
    Console.WriteLine(
        $"[{label}] t={Time.time,6:F1}s day {scene.dayManager.Day} {scene.dayManager.CurrentTimeOfDay,5:F2}h  " +
        $"_SkyTint={Shader.GetGlobalColor(Constants.skyTintID)} _FogColor={Shader.GetGlobalColor(Constants.fogColorID)} " +
        $"_AtmosphereThickness={Shader.GetGlobalFloat(Constants.atmosphereThicknessID):F3} " +
        $"_GlobalWindSpeed1={Shader.GetGlobalFloat(Constants.globalWindSpeed1ID):F2} sun={scene.skyManager.sunLight.transform.eulerAngles}");
}

void PrintPlayer(string label)
{
    PlayerController player = scene.playerController;
    Handle body = player.PossessedHandle;
    Matrix4x4? matrix = body.isNull ? null : scene.lorrivex.GetInstanceMatrixImmediate(body);
    Transform camera = scene.mainCamera.transform;
    Console.WriteLine(
        $"[{label}] possessing={player.IsPossessing} body=#{body.stableIndex} (physical {scene.lorrivex.ResolveHandle(body)}) " +
        $"at {(matrix.HasValue ? ((Vector3)matrix.Value.GetColumn(3)).ToString() : "-")}  camera {camera.position} {camera.eulerAngles}  " +
        $"children={scene.singleplayer.GetCurrentChildCount()}  " +
        $"_PossessedMovementDirectionXZ={(Vector2)Shader.GetGlobalVector(Constants.possessedMovementDirectionXZID)} " +
        $"_PossessedMovementSpeed={Shader.GetGlobalFloat(Constants.possessedMovementSpeedID)} " +
        $"_JumpVelocity={Shader.GetGlobalFloat(Constants.jumpVelocityID):F2} cursor={Cursor.lockState}");
}

Host.Run(3, frame);
PrintPlayer("start");

Host.Press(Key.W);
Host.Press(Key.LeftShift);
Host.Run(5, frame);
PrintPlayer("run forward");

Host.PressMouse(MouseButton.Left);
Host.Step(frame);
Host.ReleaseMouse(MouseButton.Left);
Host.MoveMouse(new Vector2(300f, -100f));
Host.Run(2, frame);
PrintPlayer("look right");

Host.Release(Key.LeftShift);
Host.Press(Key.Space);
Host.Run(2, frame);
PrintPlayer("walk and jump");
Host.Release(Key.Space);
Host.Release(Key.W);
Host.Run(2, frame);
PrintPlayer("stand");

for (int second = 0; second <= 600; second++)
{
    if (second % 100 == 0)
    {
        PrintDay("day");
    }

    Host.Run(5, frame);
}

bool? saved = null;
scene.worldSerializer.Save("example", ok => saved = ok);
while (saved == null)
{
    Host.Step(frame);
}

Console.WriteLine($"[save] saved: {saved}");

scene.dayManager.SetDaytimeTarget(false);
Host.Run(5 * 150, frame);
PrintDay("night");

scene.dayManager.SetDaytimeTarget(false, instant: true);
PrintDay("new day");

bool? loaded = null;
scene.worldSerializer.Load("example", ok => loaded = ok);
while (loaded == null)
{
    Host.Step(frame);
}

Console.WriteLine($"[load] loaded: {loaded}");
PrintDay("loaded");
