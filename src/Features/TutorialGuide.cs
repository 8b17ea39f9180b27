/*
 * Shows tutorial lines in a speech bubble as the game controller reports events. Start finds the
 * HUD and controller, creates the bubble and subscribes to controller events, and each handler
 * turns its event into a trigger for Fire. Fire marks matching unshown lines as shown and queues
 * them, along with any AfterPrevious lines that follow them in the list. ShowNext puts one line on
 * screen at a time, and the next one appears only after the bubble reports a dismissal.
 */
using UnityEngine;

namespace Solnorel.Features
{
    /// <summary>Подсказки обучения по ходу уровня, в порядке реплик.</summary>
    [DefaultExecutionOrder(400)]
    public sealed class TutorialGuide : MonoBehaviour
    {
        public System.Collections.Generic.List<TutorialLine> lines = new System.Collections.Generic.List<TutorialLine>();
        private GameController controller;
        private PerspectiveLevels.ArtistUI.ArtistHud hud;
        private SpeechBubble bubble;
        private readonly System.Collections.Generic.Queue<TutorialLine> queue = new System.Collections.Generic.Queue<TutorialLine>();
        private TutorialLine current;
        private bool lampSeen;

        private void Start()
        {
            hud = GetComponentInChildren<PerspectiveLevels.ArtistUI.ArtistHud>(true);
            if (!hud) hud = FindFirstObjectByType<PerspectiveLevels.ArtistUI.ArtistHud>();
            // The controller comes from the found HUD, and the scene is searched only when no HUD
            // was found. Both are required; otherwise the component disables itself and subscribes
            // to nothing.
            controller = hud ? hud.controller : FindFirstObjectByType<GameController>();
            if (!controller || !hud) { Debug.LogWarning("[Tutorial] HUD or controller not found", this); enabled = false; return; }

            bubble = SpeechBubble.Create(hud);
            bubble.Dismissed += OnDismissed;
            controller.Stepped += OnStep;
            controller.HintChanged += OnHint;
            controller.Undone += OnUndo;
            controller.Finished += OnFinished;
            controller.HoverChanged += OnHover;
            controller.StateChanged += OnState;
            // Fired after all subscriptions, so LevelStart lines are queued and the first one is
            // shown at once.
            Fire(TutorialTrigger.LevelStart);
        }

        private void OnDestroy()
        {
            if (!controller) return;
            controller.Stepped -= OnStep;
            controller.HintChanged -= OnHint;
            controller.Undone -= OnUndo;
            controller.Finished -= OnFinished;
            controller.HoverChanged -= OnHover;
            controller.StateChanged -= OnState;
        }

        private void OnStep(StepInfo step)
        {
            var state = controller.State;
            if (state.moves == 1) Fire(TutorialTrigger.FirstStep);
            // Fired on every step with the move count, so each Moves line appears once its value
            // is reached; a line with value 3 fires on the third move.
            Fire(TutorialTrigger.Moves, state.moves);
            // lampSeen limits LampLit to the first step whose events carry the Lamp or Grand flag.
            if ((step.events & (StepEvents.Lamp | StepEvents.Grand)) != 0 && !lampSeen) { lampSeen = true; Fire(TutorialTrigger.LampLit); }
            if ((step.events & StepEvents.Puddle) != 0) Fire(TutorialTrigger.Splash);
            if ((step.events & StepEvents.Vent) != 0) Fire(TutorialTrigger.Vent);
        }
        private void OnHint() { if (controller.HintPath.Count > 0) Fire(TutorialTrigger.HintUsed); }
        private void OnUndo() => Fire(TutorialTrigger.Undo);
        private void OnFinished(GameStatus s) => Fire(s == GameStatus.Won ? TutorialTrigger.Won : TutorialTrigger.Lost);
        private void OnHover()
        {
            int node = controller.HoverNode;
            if (node >= 0 && controller.Map != null && controller.Map.nodes[node].kind == CellKind.Puddle)
                Fire(TutorialTrigger.HoverPuddle);
        }
        private void OnState()
        {
            if (controller.State == null || controller.Status != GameStatus.Playing) return;
            // The flame fraction becomes a whole percent, so 0.237 gives 24. Fire shows LowFire
            // lines whose value is above it: a line with value 25 fires at 24 but not at 25.
            Fire(TutorialTrigger.LowFire, Mathf.RoundToInt(controller.FlameFrac * 100f));
        }

        private void Fire(TutorialTrigger trigger, int value = 0)
        {
            // An end of game drops every waiting line and hides the one on screen, so the Won or
            // Lost line queued below is shown next.
            if (trigger == TutorialTrigger.Won || trigger == TutorialTrigger.Lost)
            {
                queue.Clear();
                if (current != null) { current = null; bubble.Hide(); }
            }
            foreach (var line in lines)
            {
                if (line.shown || line.trigger != trigger) continue;
                if (trigger == TutorialTrigger.Moves && value < line.value) continue;
                if (trigger == TutorialTrigger.LowFire && value >= line.value) continue;
                line.shown = true;
                queue.Enqueue(line);
                // Queues the run of unshown AfterPrevious lines directly after this one in the
                // list, stopping at the first line with another trigger or already shown.
                for (int i = lines.IndexOf(line) + 1;
                     i < lines.Count && lines[i].trigger == TutorialTrigger.AfterPrevious && !lines[i].shown;
                     i++)
                {
                    lines[i].shown = true;
                    queue.Enqueue(lines[i]);
                }
                // Moves and LowFire keep scanning, so every threshold passed at once is queued:
                // LowFire lines at 50 and 25 both fire if the percent drops straight to 20. Any
                // other trigger queues only its first matching line.
                if (trigger == TutorialTrigger.Moves || trigger == TutorialTrigger.LowFire) continue;
                break;
            }
            ShowNext();
        }

        private void ShowNext()
        {
            // Only one line is on screen at a time; queued lines wait until OnDismissed clears
            // current.
            if (current != null || queue.Count == 0) return;
            current = queue.Dequeue();
            // The second argument tells the bubble whether more lines are waiting behind this one.
            bubble.Say(current.text, queue.Count > 0);
            var portrait = hud.GetComponentInChildren<PerspectiveLevels.ArtistUI.PortraitExpression>(true);
            // An Idle mood leaves the portrait's expression as it is.
            if (portrait && current.mood != PerspectiveLevels.ArtistUI.PortraitMood.Idle) portrait.ShowExpression(current.mood);
        }
        private void OnDismissed()
        {
            current = null;
            ShowNext();
        }
    }
}
