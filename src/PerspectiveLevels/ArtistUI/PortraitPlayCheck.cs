/*
 * Runs a scripted play-mode check of the portrait when the player is started with -portrait-check
 * followed by an output folder. Begin creates a persistent verifier, and Start steps the Verify
 * coroutine so that any exception is written to a failure file and the app quits with code 1.
 * Verify walks three nights. On the first it tests each mood, blink timing, expression expiry,
 * pause, restart, an ordinary move, a puddle and a defeat. On every night it plays the solver's
 * optimal path and checks the reward and victory faces. Passing messages go to passed.txt, and the
 * app quits with 0.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Solnorel.PerspectiveLevels.ArtistUI
{
    /// Play-mode verifier for portrait blinking and emotions.
    public sealed class PortraitPlayCheck : MonoBehaviour
    {
        /// <summary>
        /// Folder for screenshots and result files, taken from the argument after the flag.
        /// </summary>
        string output;
        readonly List<string> report = new List<string>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Begin()
        {
            string[] args = Environment.GetCommandLineArgs();
            int p = Array.IndexOf(args, "-portrait-check");
            // Without the flag, or when the flag is the last argument, no verifier is created and
            // the game runs normally.
            if (p < 0 || p + 1 >= args.Length) return;
            PortraitPlayCheck check = new GameObject("Portrait verification")
                .AddComponent<PortraitPlayCheck>();
            check.output = args[p + 1];
            Directory.CreateDirectory(check.output);
            // Kept across scene loads because Verify advances through several night scenes.
            DontDestroyOnLoad(check.gameObject);
        }

        IEnumerator Start()
        {
            // The inner enumerator is stepped by hand so that MoveNext can sit inside try/catch.
            // C# forbids a yield return inside a try block that has a catch.
            IEnumerator work = Verify();
            while (true)
            {
                bool hasNext;
                object current;
                try { hasNext = work.MoveNext(); current = hasNext ? work.Current : null; }
                catch (Exception e) { File.WriteAllText(output + "/failure-play.txt", e.ToString()); Debug.LogException(e); Application.Quit(1); yield break; }
                if (!hasNext) break;
                yield return current;
            }
        }

        void Check(bool condition, string message)
        {
            // A failed check throws, and Start turns that into failure-play.txt and exit code 1.
            // Only passing messages are recorded.
            if (!condition) throw new Exception(message);
            report.Add(message);
            Debug.Log("[Portrait] " + message);
        }

        bool Idle(GameController game)
        {
            // Idle means the controller isn't walking and, when a viewBusy callback is set, that
            // callback reports no busy view.
            return !game.Walking && (game.viewBusy == null || !game.viewBusy.Invoke());
        }

        void Capture(ArtistHud hud, string suffix)
        {
            ArtistUiPlayCheck.Capture(hud, output + "/" + suffix + ".png");
        }

        IEnumerator Verify()
        {
            // Two frames pass so the scene's components receive their OnEnable and Start calls
            // before they are inspected.
            yield return null;
            yield return null;
            for (int n = 0; n < 3; n++)
            {
                ArtistHud hud = FindFirstObjectByType<ArtistHud>();
                GameController game = hud.controller;
                PortraitExpression portrait = hud.GetComponentInChildren<PortraitExpression>();
                Check(game.LevelIndex == n && portrait && portrait.BoundController == game,
                    $"Night {n + 1}: live portrait bound to this controller");
                Check(portrait.Mood == PortraitMood.Neutral && portrait.eyesLayer.enabled,
                    "Neutral open portrait at start");
                // These bounds match the portrait's default 6 s and 10 s interval limits.
                Check(portrait.ScheduledBlinkInterval >= 6 && portrait.ScheduledBlinkInterval <= 10,
                    "Random initial blink within 6–10 seconds");

                if (n == 0)
                {
                    foreach (PortraitMood mood in new[] { PortraitMood.Neutral,
                                                         PortraitMood.Smile,
                                                         PortraitMood.Sad,
                                                         PortraitMood.Pucker })
                    {
                        portrait.ShowExpression(mood);
                        yield return null;
                        Check(!portrait.IsBlinking && portrait.eyesLayer.enabled,
                            "Open eyes visible for " + mood);
                        Capture(hud, "Portrait_" + mood + "_Open");
                    }

                    // The reset schedules a fresh blink, so began marks the start of that
                    // interval.
                    portrait.ResetPortrait();
                    float began = Time.time;
                    portrait.ShowExpression(PortraitMood.Smile);
                    // 4.8 s is just under the 5 s expression duration, and the added 0.3 s takes
                    // the total just past it.
                    yield return new WaitForSeconds(4.8f);
                    Check(portrait.Mood == PortraitMood.Smile,
                        "Expression persists for nearly five seconds");
                    yield return new WaitForSeconds(0.3f);
                    Check(portrait.Mood == PortraitMood.Neutral,
                        "Expression returns to neutral after five seconds");

                    // The 11 s real-time limit covers the 10 s maximum interval with slack. Since
                    // began coincides with scheduling, the 5.95–10.15 window brackets 6–10 s with
                    // frame tolerance.
                    float deadline = Time.realtimeSinceStartup + 11f;
                    while (!portrait.IsBlinking)
                    {
                        if (Time.realtimeSinceStartup > deadline) throw new Exception("Blink timeout");
                        yield return null;
                    }
                    float started = Time.time;
                    Check(started - began >= 5.95f && started - began <= 10.15f &&
                          !portrait.eyesLayer.enabled,
                        "Automatic blink starts in random interval and hides pupils");
                    PortraitMood[] moods = { PortraitMood.Neutral, PortraitMood.Smile,
                                             PortraitMood.Sad, PortraitMood.Pucker };
                    Sprite[] closed = { portrait.neutralClosed, portrait.smileClosed,
                                        portrait.sadClosed, portrait.puckerClosed };
                    // Each ShowExpression reapplies the layers, so changing mood mid-blink must
                    // switch straight to that mood's closed sprite.
                    for (int i = 0; i < moods.Length; i++)
                    {
                        portrait.ShowExpression(moods[i]);
                        Check(portrait.expressionLayer.sprite == closed[i] && !portrait.eyesLayer.enabled,
                            "Correct closed pair for " + moods[i]);
                        Capture(hud, "Portrait_" + moods[i] + "_Closed");
                    }
                    // Ending on Smile checks that reopening uses the mood set during the blink,
                    // not an earlier one.
                    portrait.ShowExpression(PortraitMood.Smile);
                    while (portrait.IsBlinking) yield return null;
                    // started is the first frame with closed eyes, so a 0.8 s blink should end
                    // within 0.79–1.15 s.
                    Check(Time.time - started >= 0.79f && Time.time - started < 1.15f,
                        "Blink lasts approximately 0.8 seconds");
                    Check(portrait.eyesLayer.enabled && portrait.expressionLayer.sprite == portrait.smileOpen,
                        "Blink restores current expression, not a stale previous face");
                    // The Smile was set about one blink length ago, so a further 4.35 s passes its
                    // 5 s expiry.
                    yield return new WaitForSeconds(4.35f);
                    Check(portrait.Mood == PortraitMood.Neutral,
                        "Expression during blink also expires after five seconds");

                    portrait.ShowLoss();
                    // With timeScale at 0, deltaTime is zero and the Sad countdown stops. The wait
                    // uses real time because a scaled wait would never finish.
                    hud.TogglePause();
                    yield return new WaitForSecondsRealtime(0.4f);
                    Check(portrait.Mood == PortraitMood.Sad && Time.timeScale == 0f,
                        "Pause freezes expression clock");
                    hud.Resume();
                    while (hud.MenuTransitioning) yield return null;
                    hud.Restart();
                    while (hud.MenuTransitioning) yield return null;
                    yield return null;
                    // After the restart, the portrait must be neutral with open eyes and no blink
                    // in progress.
                    Check(portrait.Mood == PortraitMood.Neutral && !portrait.IsBlinking &&
                          portrait.eyesLayer.enabled,
                        "Restart resets expression and blinking");

                    // Picks a neighbour of the current position that is not a puddle and holds no
                    // lamp or vent, so the move earns nothing special. If none exists, First
                    // throws and the run fails.
                    int ordinary = game.Map.adj[game.State.pos].First(i =>
                        game.Map.nodes[i].kind != CellKind.Puddle &&
                        game.Map.lampIndex[i] < 0 && game.Map.ventIndex[i] < 0);
                    game.MoveTo(ordinary);
                    yield return null;
                    while (!Idle(game)) yield return null;
                    Check(portrait.Mood == PortraitMood.Neutral,
                        "Normal fire expenditure does not trigger sadness");

                    while (hud.MenuTransitioning) yield return null;
                    hud.Restart();
                    while (hud.MenuTransitioning) yield return null;
                    yield return null;

                    bool sadOnSplash = false;
                    // Subscribed after the portrait's own handler, so in delegate order it reads
                    // the mood that handler has already set for the same step.
                    Action<StepInfo> splashObserver = (StepInfo step) =>
                    {
                        if ((step.events & StepEvents.Puddle) != 0)
                            sadOnSplash = portrait.Mood == PortraitMood.Sad;
                    };
                    game.Stepped += splashObserver;
                    // The first puddle cell in node order is the target. If the map has no puddle,
                    // First throws and the run fails.
                    int splash = Enumerable.Range(0, game.Map.NodeCount)
                        .First(i => game.Map.nodes[i].kind == CellKind.Puddle);
                    game.MoveTo(splash);
                    yield return null;
                    while (!Idle(game)) yield return null;
                    game.Stepped -= splashObserver;
                    Check(sadOnSplash, "Actual puddle event triggers sadness");
                    Capture(hud, "Portrait_Loss");

                    while (hud.MenuTransitioning) yield return null;
                    hud.Restart();
                    while (hud.MenuTransitioning) yield return null;
                    yield return null;
                    // With flame equal to exactly the cell's cost, the check that follows expects
                    // this ordinary move to end the night as Lost.
                    game.State.flame = game.Map.nodes[ordinary].cost;
                    game.MoveTo(ordinary);
                    yield return null;
                    while (!Idle(game)) yield return null;
                    Check(game.Status == GameStatus.Lost && portrait.Mood == PortraitMood.Sad,
                        "Actual defeat event triggers sadness");
                    while (hud.MenuTransitioning) yield return null;
                    hud.Restart();
                    while (hud.MenuTransitioning) yield return null;
                    yield return null;
                }

                Capture(hud, $"Night{n + 1:00}_Portrait");
                bool allRewardsCorrect = true;
                int rewardCount = 0;
                // Counts every step that the portrait also treats as a reward, and clears the flag
                // if any such step leaves a face other than Smile or Pucker.
                Action<StepInfo> rewardObserver = (StepInfo step) =>
                {
                    if (step.gain > 0 || (step.events & (StepEvents.Lamp | StepEvents.Grand |
                        StepEvents.Vent)) != 0)
                    {
                        rewardCount++;
                        allRewardsCorrect &= portrait.Mood == PortraitMood.Smile ||
                            portrait.Mood == PortraitMood.Pucker;
                    }
                };
                game.Stepped += rewardObserver;
                // The solver's optimal path from the map start supplies the moves. Each move waits
                // for idle with a 10 s real-time limit.
                List<int> path = Solver.SolveOptimal(game.Map, game.Rules,
                    game.Map.start, 0, 0, 0).path;
                foreach (int next in path)
                {
                    game.MoveTo(next);
                    float deadline = Time.realtimeSinceStartup + 10f;
                    yield return null;
                    while (!Idle(game))
                    {
                        if (Time.realtimeSinceStartup > deadline) throw new Exception("Move timeout");
                        yield return null;
                    }
                }
                game.Stepped -= rewardObserver;
                // Every reward step must coincide with Smile or Pucker, and at least as many
                // reward steps as lamps must occur.
                Check(allRewardsCorrect && rewardCount >= game.Map.LampCount,
                    $"Night {n + 1}: lamps/rewards trigger smile or puckered lips");
                Check(game.Status == GameStatus.Won && portrait.Mood == PortraitMood.Smile,
                    $"Night {n + 1}: victory triggers smile");
                hud.Refresh();
                Capture(hud, $"Night{n + 1:00}_Victory");
                if (n == 0)
                {
                    // 5.1 s exceeds the 5 s expression time of the victory smile.
                    yield return new WaitForSeconds(5.1f);
                    Check(portrait.Mood == PortraitMood.Neutral,
                        "Victory smile returns to neutral after five seconds");
                }
                if (n < 2)
                {
                    while (hud.MenuTransitioning) yield return null;
                    hud.Next();
                    // Waits up to 20 s of real time for the next night's scene path. Two extra
                    // frames then let its HUD and portrait start before the next iteration looks
                    // them up.
                    float deadline = Time.realtimeSinceStartup + 20f;
                    while (SceneManager.GetActiveScene().path !=
                           $"Assets/Solnorel/PerspectiveLevels/Scenes/Night{n + 2:00}_Perspective.unity")
                    {
                        if (Time.realtimeSinceStartup > deadline) throw new Exception("Next scene timeout");
                        yield return null;
                    }
                    yield return null;
                    yield return null;
                }
            }
            File.WriteAllLines(output + "/passed.txt", report);
            Debug.Log("[Portrait] ALL_PORTRAIT_CHECKS_PASSED");
            Application.Quit(0);
        }
    }
}
