/*
 * Drives an automated play-through of the perspective levels when the process starts with
 * "-perspective-check" followed by an output directory. After the first scene loads, Begin
 * attaches this component to a persistent object and nudges one authored decor object, so Verify
 * can later prove that the scene's own board, with its edits, is the one used in play. Start steps
 * Verify and every enumerator it yields through its own stack, so a failed Require or a timeout
 * reaches one handler that writes failure.txt and quits with exit code 1. Verify exercises undo,
 * hint, camera sliders, artwork facing and a solved route on three nights, saving screenshots,
 * then writes passed.txt and quits with code 0.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Solnorel.PerspectiveLevels
{
    public sealed class PerspectivePlayCheck : MonoBehaviour
    {
        /// <summary>
        /// Directory taken from the argument after the flag; screenshots, passed.txt and
        /// failure.txt are all written here.
        /// </summary>
        string output;
        /// <summary>
        /// Notes of passed checks, in order, written out only after all three levels finish.
        /// </summary>
        readonly List<string> report = new List<string>();
        Transform editedObject;
        /// <summary>
        /// Position recorded right after the nudge; Verify compares it exactly, so any reset of the
        /// board fails the first check.
        /// </summary>
        Vector3 editedPosition;
        PerspectiveBoard authoredBoard;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Begin()
        {
            var args = Environment.GetCommandLineArgs();
            int index = Array.IndexOf(args, "-perspective-check");
            // Without the flag, or with the flag as the last argument, nothing is created and play
            // is unaffected.
            if (index < 0 || index + 1 >= args.Length) return;
            var go = new GameObject("Perspective level integration check");
            // Kept alive across loads so the check continues while Next brings in the following
            // night's scene.
            DontDestroyOnLoad(go);
            var check = go.AddComponent<PerspectivePlayCheck>();
            check.output = args[index + 1];
            check.authoredBoard = UnityEngine.Object.FindFirstObjectByType<PerspectivePresentation>().previewBoard;
            check.editedObject = check.authoredBoard.transform
                .Find("Neighbourhood decor - clear of streets and lamps").GetChild(0);
            // The marker offset (0.123, 0, 0.087); Verify subtracts the same vector once the check
            // passes.
            check.editedObject.position += new Vector3(0.123f, 0f, 0.087f);
            check.editedPosition = check.editedObject.position;
        }

        IEnumerator Start()
        {
            Application.runInBackground = true;
            Directory.CreateDirectory(output);
            // C# forbids yield return inside a try with a catch, so each MoveNext runs inside the
            // try and any yield happens after it; nested enumerators are pushed here rather than
            // handed to Unity, so their exceptions land in the same catch.
            var stack = new Stack<IEnumerator>(); stack.Push(Verify());
            while (stack.Count > 0)
            {
                object value = null; bool advanced = false;
                try { advanced = stack.Peek().MoveNext(); if (advanced) value = stack.Peek().Current; }
                catch (Exception exception) { File.WriteAllText(Path.Combine(output, "failure.txt"), exception.ToString()); Debug.LogException(exception); Application.Quit(1); yield break; }
                // A finished enumerator is popped so its parent resumes; anything not an
                // IEnumerator, such as null or a wait object, is yielded for Unity to wait on.
                if (!advanced) stack.Pop();
                else if (value is IEnumerator nested) stack.Push(nested);
                else yield return value;
            }
        }

        /// <summary>
        /// On failure the note becomes the exception message, which Start writes to failure.txt.
        /// </summary>
        void Require(bool ok, string note) { if (!ok) throw new Exception(note); report.Add(note); Debug.Log("[PerspectiveCheck] " + note); }

        IEnumerator Idle(GameController game)
        {
            // Realtime deadline, so the 15-second limit ignores timeScale.
            float end = Time.realtimeSinceStartup + 15f;
            // A frame always passes before Walking and viewBusy are first read.
            yield return null;
            while (game.Walking || (game.viewBusy != null && game.viewBusy())) { if (Time.realtimeSinceStartup > end) throw new Exception("Move timed out"); yield return null; }
        }

        IEnumerator Shot(string name)
        {
            // The capture is requested only after the realtime pause and the end of the current
            // frame.
            yield return new WaitForSecondsRealtime(0.3f); yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(output, name + ".png")); yield return null;
        }

        IEnumerator Verify()
        {
            yield return null; yield return null;
            PerspectivePresentation view = UnityEngine.Object.FindFirstObjectByType<PerspectivePresentation>();
            GameController game = view.controller;
            Require(view.ActiveBoard == authoredBoard && editedObject && editedObject.position == editedPosition,
                "Scene overrides survive Play; authored world is reused");
            editedObject.position -= new Vector3(0.123f, 0f, 0.087f);
            // Only route[0] is used here: one real move that Undo must then reverse.
            List<int> route = Solver.SolveOptimal(game.Map, game.Rules, game.Map.start, 0UL, 0UL, 0UL).path;
            game.MoveTo(route[0]); yield return Idle(game); game.Undo(); yield return null;
            Require(game.State.pos == game.Map.start && game.State.flame == game.Torch, "Undo restores the starting position and fire");
            game.ShowHint(); yield return null;
            // Undo restored the full torch just before, so the flame must be exactly hintCost
            // below it.
            Require(game.State.flame == game.Torch - game.Rules.hintCost && game.HintPath.Count > 0,
                "Hint shows the route and charges the original cost");
            game.Restart(); yield return null;

            for (int level = 0; level < 3; level++)
            {
                // Level 0 uses the already loaded scene; later levels call Next and wait up to 20
                // realtime seconds for the expected path, e.g. level 1 expects
                // Night02_Perspective.unity.
                if (level > 0)
                {
                    view.Next();
                    string expected = $"Assets/Solnorel/PerspectiveLevels/Scenes/Night{level + 1:00}_Perspective.unity";
                    float deadline = Time.realtimeSinceStartup + 20f;
                    while (SceneManager.GetActiveScene().path != expected)
                    {
                        if (Time.realtimeSinceStartup > deadline) throw new Exception("Next night did not load its editable level scene");
                        yield return null;
                    }
                    yield return null; yield return null;
                    // References are fetched again from the newly loaded scene.
                    view = UnityEngine.Object.FindFirstObjectByType<PerspectivePresentation>();
                    game = view.controller;
                }
                Require(game.LevelIndex == level && game.LevelCount == 3, $"Scene {level + 1} starts the correct level");
                var rig = view.GetComponentInParent<LevelCameraSettings>();
                Require(rig && !view.worldCamera.orthographic && rig.RouteFits(0.002f), $"Level {level + 1}: perspective projection and whole route framing");

                // Play-mode adjustments: height rises and distance recedes, the route stays in view.
                Vector3 initialPosition = view.worldCamera.transform.position;
                // Saved values are restored after each slider test so later checks and screenshots
                // use the authored framing.
                float savedHeight = rig.height, savedDistance = rig.distance;
                rig.height += 6f; rig.Apply(true); yield return null;
                Require(Vector3.Distance(initialPosition, view.worldCamera.transform.position) > 0.1f && rig.RouteFits(0.002f),
                    $"Level {level + 1}: height slider works during Play and keeps route visible");
                rig.height = savedHeight; rig.distance = 60f; rig.Apply(true); yield return null;
                // 59.9 leaves a small tolerance below the requested distance of 60.
                Require(rig.EffectiveDistance >= 59.9f && rig.RouteFits(0.002f),
                    $"Level {level + 1}: distance slider works during Play and keeps route visible");
                rig.distance = savedDistance; rig.Apply(true); yield return null;
                Require(view.fog.IsActive, $"Level {level + 1}: oval fog active");

                var visuals = view.ActiveBoard.GetComponentsInChildren<PerspectiveStandee>();
                foreach (var v in visuals)
                {
                    // Tilted artwork must face the full direction from the camera; upright artwork
                    // must keep its up axis on world up and face only the horizontal part of that
                    // direction.
                    bool tilted = v.followCameraPitch && rig.tiltHousesToCamera;
                    if (!tilted && Vector3.Dot(v.artwork.transform.up, Vector3.up) < 0.99999f) throw new Exception("Unexpected tilt on an upright object at runtime");
                    Vector3 toCamera = v.artwork.transform.position - view.worldCamera.transform.position;
                    Vector3 expectedForward = (tilted ? toCamera : Vector3.ProjectOnPlane(toCamera, Vector3.up)).normalized;
                    if (Vector3.Dot(v.artwork.transform.forward, expectedForward) < 0.9999f) throw new Exception("Artwork does not face camera at runtime");
                }
                // Reached only if no standee threw above, so this just records the note.
                Require(true, $"Level {level + 1}: all standing artwork faces camera with tilt");
                var playerCard = view.player.GetComponent<PerspectiveStandee>();
                Transform flame = playerCard.artwork.transform.Find("Flame");
                Require(playerCard.levelSettings == rig && playerCard.followCameraPitch, $"Level {level + 1}: spawned character uses the level tilt setting");
                rig.tiltHousesToCamera = false; rig.Apply(false); yield return null; yield return null;
                Require(Vector3.Dot(playerCard.artwork.transform.up, Vector3.up) > 0.99999f, $"Level {level + 1}: toggle restores upright runtime character");
                // With tilt on and the camera raised to height 30, the character must face the
                // camera including its pitch.
                rig.tiltHousesToCamera = true; rig.height = 30f; rig.Apply(false); yield return null; yield return null;
                CheckPlayerFacing(playerCard, view.worldCamera, flame);
                Require(rig.RouteFits(0.002f), $"Level {level + 1}: raised camera keeps route visible with tilted character");
                rig.height = savedHeight; rig.Apply(false); yield return null; yield return null;

                yield return Shot($"Night{level + 1:00}_Start");
                // Pose captured before walking and compared with exact equality afterwards, so any
                // camera motion during moves fails.
                Vector3 cameraPosition = view.worldCamera.transform.position;
                Quaternion cameraRotation = view.worldCamera.transform.rotation;
                // Re-solved for the current level; each move waits in Idle before position and
                // facing are checked.
                route = Solver.SolveOptimal(game.Map, game.Rules, game.Map.start, 0UL, 0UL, 0UL).path;
                foreach (int node in route)
                {
                    game.MoveTo(node); yield return Idle(game);
                    CheckPlayerFacing(playerCard, view.worldCamera, flame);
                    Require(game.State.pos == node, $"Level {level + 1}: MoveTo {node}");
                }
                // A win also requires every lamp on the map to be lit.
                Require(game.Status == GameStatus.Won && game.State.LitCount == game.Map.LampCount,
                    $"Level {level + 1}: WON, moves={game.State.moves}, fire={game.State.flame}, lamps={game.State.LitCount}");
                Require(view.worldCamera.transform.position == cameraPosition && view.worldCamera.transform.rotation == cameraRotation,
                    $"Level {level + 1}: camera stays fixed while walking");
                Require(true, $"Level {level + 1}: character and flame face camera throughout movement");
                yield return Shot($"Night{level + 1:00}_Won");
            }
            // Reached only when every level passed; any failure ends in Start's handler instead.
            File.WriteAllLines(Path.Combine(output, "passed.txt"), report);
            Debug.Log("[PerspectiveCheck] ALL_THREE_LEVELS_PASSED");
            yield return new WaitForSecondsRealtime(0.25f); Application.Quit(0);
        }

        /// <summary>
        /// Throws rather than returning a result, so a failure ends the run through Start's
        /// handler.
        /// </summary>
        static void CheckPlayerFacing(PerspectiveStandee card, Camera camera, Transform flame)
        {
            // Direction from camera to artwork including pitch, unlike the flattened direction
            // used for upright standees.
            Vector3 expected = (card.artwork.transform.position - camera.transform.position).normalized;
            if (Vector3.Dot(card.artwork.transform.forward, expected) < 0.9999f) throw new Exception("Moving character does not face camera");
            // The flame must be a direct child of the artwork with a local rotation within 0.001
            // degrees of identity, so it turns only with the artwork.
            if (!flame || flame.parent != card.artwork.transform || Quaternion.Angle(flame.localRotation, Quaternion.identity) > 0.001f)
                throw new Exception("Flame does not follow the character artwork");
        }
    }
}
