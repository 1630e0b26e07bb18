/*
 * Drives the built scene through a scripted play session and prints what it shows at each stage:
 * running and looking around, chopping a tree, digging and raising ground, an auto-built wall, a
 * quick save and load, commanding children to the bed, sleeping through two nights, a long day,
 * and a save, nightfall and load through the world serializer. Time moves only through Host.Step
 * and Host.Run. Input goes in as key and mouse presses that the script releases later, so each
 * stage reads the state the one before left behind. PrintDay and PrintPlayer only read shader
 * globals and manager state.
 */
using System;
using System.IO;
using System.Linq;
using Example;
using LORRIVEX;
using StandIn;
using UnityEngine;
using UnityEngine.InputSystem;
using MouseButton = StandIn.MouseButton;

// The start: builds the scene and runs it frame after frame, as the Unity player would, printing what the game shows.
Host.SetPersistentDataPath(Path.Combine(Path.GetTempPath(), "lorrivex-example"));
// Every later step reads and drives this one scene instance.
SceneBuilder scene = SceneBuilder.Build();
// A fifth of a second per step for the coarse stages; aiming, tool use and building step at 1/60 s
// instead.
const float frame = 1f / 5f;

// Prints the day number and hour with the sky tint, fog colour, atmosphere thickness and wind
// speed published as global shader values, plus the sun's rotation.
void PrintDay(string label)
{
    Console.WriteLine(
        $"[{label}] t={Time.time,6:F1}s day {scene.dayManager.Day} {scene.dayManager.CurrentTimeOfDay,5:F2}h  " +
        $"_SkyTint={Shader.GetGlobalColor(Constants.skyTintID)} _FogColor={Shader.GetGlobalColor(Constants.fogColorID)} " +
        $"_AtmosphereThickness={Shader.GetGlobalFloat(Constants.atmosphereThicknessID):F3} " +
        $"_GlobalWindSpeed1={Shader.GetGlobalFloat(Constants.globalWindSpeed1ID):F2} sun={scene.skyManager.sunLight.transform.eulerAngles}");
}

// Prints the possessed body's stable index and what the manager resolves it to, the body's
// position, the camera pose, the child count, the movement and jump values published to shaders,
// and the cursor lock state.
void PrintPlayer(string label)
{
    PlayerController player = scene.playerController;
    Handle body = player.PossessedHandle;
    // A null handle has no instance matrix to read, so the position prints as "-" instead.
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

// Three steps of 0.2 s run before the first print.
Host.Run(3, frame);
PrintPlayer("start");

// W with LeftShift held for five steps (one second) is the running-forward case.
Host.Press(Key.W);
Host.Press(Key.LeftShift);
Host.Run(5, frame);
PrintPlayer("run forward");

// One left click comes before the mouse move by (300, -100); the print then shows the camera
// angles and cursor lock state that result.
Host.PressMouse(MouseButton.Left);
Host.Step(frame);
Host.ReleaseMouse(MouseButton.Left);
Host.MoveMouse(new Vector2(300f, -100f));
Host.Run(2, frame);
PrintPlayer("look right");

// Shift is let go before Space, so this stage walks rather than runs while jumping.
Host.Release(Key.LeftShift);
Host.Press(Key.Space);
Host.Run(2, frame);
PrintPlayer("walk and jump");
Host.Release(Key.Space);
// With every key released, two more steps give the standing state.
Host.Release(Key.W);
Host.Run(2, frame);
PrintPlayer("stand");

// Eye height above the body's origin; Aim subtracts it so that the view, not the feet, ends up at
// the requested point.
Vector3 head = new Vector3(0f, 1.7f, 0f);

// Selects a tool with its digit key and stands the player so that the view looks from `view` at `target`
// (where the GPU would have walked the body).
void Aim(Key tool, Vector3 view, Vector3 target)
{
    // The digit is held for one 1/60 s step with the pointer centred on the screen, then released
    // before the teleport.
    Host.Press(tool);
    Host.SetMousePosition(new Vector2(Screen.width / 2f, Screen.height / 2f));
    Host.Step(1f / 60f);
    Host.Release(tool);
    // For the first tree, view = root + (-1.5, 1.5, 0) and target = root + (0, 1.5, 0), so the
    // body goes to root + (-1.5, -0.2, 0) facing +x, straight at the trunk 1.5 up.
    scene.playerController.TeleportTo(view - head, target - view);
    Host.Run(3, 1f / 60f);
}

// Press and release each get their own 1/60 s step, so they never fall in the same frame.
void Click(MouseButton button)
{
    Host.PressMouse(button);
    Host.Step(1f / 60f);
    Host.ReleaseMouse(button);
    Host.Step(1f / 60f);
}

Vector2Int treeCell = SceneBuilder.TreeCells[0];
// TryGetProp fills `tree` with the prop's root position for aiming; its bool result is not checked
// here.
scene.propChunkManager.TryGetProp(treeCell.x, treeCell.y, out PropChunkManager.PropCollisionInstance tree);
Aim(Key.Digit1, tree.rootPos + new Vector3(-1.5f, 1.5f, 0f), tree.rootPos + Vector3.up * 1.5f);
// The left button stays down for 100 steps of 1/60 s (about 1.7 s); the print then checks whether
// the prop is still in its cell and how many rigid items exist.
Host.PressMouse(MouseButton.Left);
Host.Run(100, 1f / 60f);
Host.ReleaseMouse(MouseButton.Left);
Host.Step(1f / 60f);
Console.WriteLine($"[axe] tree at {treeCell} standing={scene.propChunkManager.TryGetProp(treeCell.x, treeCell.y, out _)} items={scene.rigidTransformManager.Count}");

// Raw heights are bytes, so corner (20, 20) is read before and after to show the dig and the raise
// as changes of that byte.
byte before = scene.heightfield.GetRawHeight(20, 20);
// Moving 0.3 into the cell puts the aim point just past corner (20, 20), at that corner's scaled
// height.
Vector3 ground = new Vector3(20.3f, scene.heightfield.GetScaledHeight(20, 20), 20.3f);
// The view sits 1.5 up and 0.8 back along -z from that point and looks down onto it with the
// shovel (Digit2).
Aim(Key.Digit2, ground + new Vector3(0f, 1.5f, -0.8f), ground);
// The left click and, later, the right click are each followed by 30 steps (half a second) before
// the height is read.
Click(MouseButton.Left);
Host.Run(30, 1f / 60f);
byte dug = scene.heightfield.GetRawHeight(20, 20);
Click(MouseButton.Right);
Host.Run(30, 1f / 60f);
Console.WriteLine($"[shovel] corner (20, 20) raw height {before} -> dug {dug} -> raised {scene.heightfield.GetRawHeight(20, 20)}");

// Auto-build: a second tree gives the wall's third log, the blueprint marks a wall between the trees, and the idle
// children carry the logs into it. Their walk is the GPU's, so the run places them where the simulation would have
// brought them.
RigidTransform[] Items() => Enumerable.Range(0, scene.rigidTransformManager.Count)
    .Select(i => scene.rigidTransformManager.TryGetManagedRigid(i, out RigidTransform rigid) ? rigid : null).Where(r => r != null).ToArray();
// Children() is the local function declared further down; top-level local functions are in scope
// throughout the file.
Handle[] WithIcon(ScreenIcon icon) => Children().Where(c => World.lorrivexUtilities.GetScreenIcon(c) == icon).ToArray();
// Moves every agent to one spot in place of the GPU walk, then runs three steps so the game reacts
// to the new positions; with no agents the steps still run.
void PlaceAt(Handle[] agents, Vector3 spot)
{
    foreach (Handle agent in agents)
    {
        scene.lorrivex.SetInstanceMatrix(agent, Matrix4x4.TRS(spot, Quaternion.identity, Vector3.one));
    }

    Host.Run(3, 1f / 60f);
}

// The second entry of SceneBuilder.TreeCells is chopped like the first, reusing the same `tree`
// variable.
scene.propChunkManager.TryGetProp(SceneBuilder.TreeCells[1].x, SceneBuilder.TreeCells[1].y, out tree);
Aim(Key.Digit1, tree.rootPos + new Vector3(-1.5f, 1.5f, 0f), tree.rootPos + Vector3.up * 1.5f);
Host.PressMouse(MouseButton.Left);
Host.Run(100, 1f / 60f);
Host.ReleaseMouse(MouseButton.Left);
Host.Step(1f / 60f);
// A snapshot of every managed rigid item after both chops; the loop below sends fetching children
// to each of these items' positions.
RigidTransform[] logs = Items();
// Tool four aims at (2.5, 14, -3.5) from 2 behind and 1.5 above it; after the click, the first
// Button under buildPartUI is clicked.
Aim(Key.Digit4, new Vector3(2.5f, 15.5f, -5.5f), new Vector3(2.5f, 14f, -3.5f));
Click(MouseButton.Left);
Host.Click(scene.buildPartUI.GetComponentsInChildren<UnityEngine.UI.Button>()[0]);
Host.Run(3, 1f / 60f);
Console.WriteLine($"[auto-build] logs={logs.Length} plans={scene.buildPlanManager.ActiveBuildPlans.Count} fetching={WithIcon(ScreenIcon.NAVIGATING).Length}");
// Each pass moves only the children whose icon is NAVIGATING at that moment.
foreach (RigidTransform log in logs)
{
    PlaceAt(WithIcon(ScreenIcon.NAVIGATING), log.position);
}

Console.WriteLine($"[auto-build] carrying into the plan={WithIcon(ScreenIcon.CONSTRUCTING).Length}");
// Children carrying logs are set down at (3.5, 14, -3.5), one unit along x from the plan's aim
// point.
PlaceAt(WithIcon(ScreenIcon.CONSTRUCTING), new Vector3(3.5f, 14f, -3.5f));
Console.WriteLine($"[auto-build] plans={scene.buildPlanManager.ActiveBuildPlans.Count} built parts={scene.buildPartManager.transform.childCount} logs left={Items().Length} following={WithIcon(ScreenIcon.FOLLOWING).Length}");

// F5 is held for three coarse steps to quick save; the item count is kept so it can be compared
// after loading.
Host.Press(Key.F5);
Host.Run(3, frame);
Host.Release(Key.F5);
int itemsSaved = scene.rigidTransformManager.Count;
// Deleting the possessed body before F9 makes the printed possessing state show whether the load
// brought it back.
scene.lorrivex.DeleteInstance(scene.playerController.PossessedHandle);
Host.Press(Key.F9);
Host.Run(5, frame);
Host.Release(Key.F9);
Console.WriteLine($"[quick load] possessing again={scene.playerController.IsPossessing} items={scene.rigidTransformManager.Count}/{itemsSaved} " +
    $"built parts={scene.buildPartManager.transform.childCount}");

// Command mode: the children follow; commanding at the bed sends as many as it has slots. Their walk is the GPU's, so
// the run places them beside the bed where the simulation would have brought them.
Handle[] Children() => Enumerable.Range(0, 64).Select(i => new Handle { stableIndex = (ushort)i })
    .Where(h => scene.lorrivex.GetTemplateFromHandle(h) == scene.childTemplate).ToArray();
LORRIVEXStation bed = scene.bedStation.Station;
Console.WriteLine($"[command] available children={World.commandOwnershipService.AvailableWorkerCount}");
// The player stands 2.5 on -z of the bed, facing +z towards it, before the right click.
scene.playerController.TeleportTo(bed.Position - new Vector3(0f, 0f, 2.5f) - head, Vector3.forward);
Host.Run(2, 1f / 60f);
Click(MouseButton.Right);
Host.Run(3, 1f / 60f);
Handle[] sent = Children().Where(c => World.lorrivexUtilities.GetScreenIcon(c) == ScreenIcon.DELIVERING).ToArray();
Console.WriteLine($"[command] sent to the bed={sent.Length} available while they go={World.commandOwnershipService.AvailableWorkerCount}");
// Each sent child is put at the bed position + (0.5, -0.5, -1), with a 0.1 s step between children
// so they arrive one at a time.
foreach (Handle child in sent)
{
    scene.lorrivex.SetInstanceMatrix(child, Matrix4x4.TRS(bed.Position + new Vector3(0.5f, -0.5f, -1f), Quaternion.identity, Vector3.one));
    Host.Step(0.1f);
}

Host.Run(3, frame);
// Prints how many the bed's slots hold and how many player-faction instances count as sleeping.
Console.WriteLine($"[command] in the bed's slots={bed.AssignedCount} sleeping={scene.stationManager.GetSleepingInstanceCount(Faction.PLAYER)}");

// Two nights: each aims at the bed with Digit1, clicks it and answers a showing prompt with yes,
// checking again after one step.
for (int night = 0; night < 2; night++)
{
    Aim(Key.Digit1, scene.bed.transform.position - new Vector3(0f, 0f, 2.5f), scene.bed.transform.position);
    Click(MouseButton.Left);
    if (scene.promptUI.IsShowing)
    {
        Host.Click(scene.promptYesButton);
    }

    Host.Step(frame);
    if (scene.promptUI.IsShowing)
    {
        Host.Click(scene.promptYesButton);
    }

    // 400 steps of 0.2 s is 80 s of game time; if the game asked to quit during it, the script
    // ends there.
    Host.Run(400, frame);
    if (Application.quitRequested)
    {
        Console.WriteLine("[quit] the episode ended");
        return;
    }

    PrintDay("after sleep");
    Console.WriteLine($"[after sleep] children={scene.singleplayer.GetCurrentChildCount()} raining={scene.weatherManager.IsRaining} " +
        $"cloud density={scene.cloudMaterial.GetFloat(Constants.cloudDensityID):F2}");
}

// 601 iterations of 5 steps at 0.2 s, about one game second each; the day is printed at seconds 0,
// 100, ..., 600, seven times.
for (int second = 0; second <= 600; second++)
{
    if (second % 100 == 0)
    {
        PrintDay("day");
    }

    Host.Run(5, frame);
    if (Application.quitRequested)
    {
        return;
    }
}

// Save answers through a callback; null means no answer yet, so frames keep stepping until it sets
// true or false.
bool? saved = null;
scene.worldSerializer.Save("example", ok => saved = ok);
while (saved == null)
{
    Host.Step(frame);
}

Console.WriteLine($"[save] saved: {saved}");

// Sets the night target and runs 750 steps (150 s).
scene.dayManager.SetDaytimeTarget(false);
Host.Run(5 * 150, frame);
PrintDay("night");

scene.dayManager.SetDaytimeTarget(false, instant: true);
PrintDay("new day");

bool? loaded = null;
// Loads the save made above the same way, so the last print can be compared with the state at
// saving.
scene.worldSerializer.Load("example", ok => loaded = ok);
while (loaded == null)
{
    Host.Step(frame);
}

Console.WriteLine($"[load] loaded: {loaded}");
PrintDay("loaded");
