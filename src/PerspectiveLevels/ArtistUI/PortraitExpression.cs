/*
 * Shows blinking and moods on a portrait by swapping an expression sprite and toggling an eyes
 * layer. Update counts down a randomly scheduled blink and a timed expression, and ApplyLayers
 * maps the mood and blink state to the matching open or closed sprite. Each frame the component
 * binds to the controller of its nearest parent ArtistHud. Step rewards and hazards become a
 * reward face or sadness, the finish status becomes victory or loss, and restart, level load and
 * undo become resets. Without such a controller it binds to nothing and only blinks.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Solnorel.PerspectiveLevels.ArtistUI
{
    public enum PortraitMood { Idle, Neutral, Smile, Sad, Pucker }

    /// Runtime portrait choreography: automatic blinking, a reward smile,
    /// and a reward puckered lips. It preserves the current bust art and
    /// stays completely inert in other artist menus.
    [DefaultExecutionOrder(350)]
    public sealed class PortraitExpression : MonoBehaviour
    {
        public Image baseLayer;
        public Image expressionLayer;
        public Image eyesLayer;
        public Sprite neutralOpen, neutralClosed;
        public Sprite smileOpen, smileClosed;
        public Sprite sadOpen, sadClosed;
        public Sprite puckerOpen, puckerClosed;

        [Header("Моргание и мимика — секунды игрового времени")]
        [Min(0.1f)] public float minBlinkInterval = 6f;
        [Min(0.1f)] public float maxBlinkInterval = 10f;
        [Min(0.01f)] public float blinkDuration = 0.8f;
        [Min(0.01f)] public float expressionDuration = 5f;

        public PortraitMood Mood { get; private set; }
        public bool IsBlinking { get; private set; }
        public float ScheduledBlinkInterval { get; private set; }
        public GameController BoundController => bound;

        GameController bound;
        /// <summary>
        /// Countdowns in seconds of scaled game time: time until the next blink, remaining
        /// closed-eye time, and remaining expression time, where zero means no timed expression.
        /// </summary>
        float blinkIn, closedFor, expressionFor;

        void OnEnable()
        {
            ResetPortrait();
            TryBind();
        }

        void OnDisable() { Unbind(); }

        void TryBind()
        {
            ArtistHud hud = GetComponentInParent<ArtistHud>();
            GameController next = hud ? hud.controller : null;
            // Rebinding only when the controller changes keeps each handler subscribed once and
            // makes the per-frame call cheap.
            if (next == bound) return;
            Unbind();
            bound = next;
            if (!bound) return;
            bound.Stepped += OnStep;
            bound.Finished += OnFinished;
            bound.Restarted += ResetPortrait;
            bound.LevelLoaded += ResetPortrait;
            bound.Undone += ResetExpression;
        }

        void Unbind()
        {
            if (bound)
            {
                bound.Stepped -= OnStep;
                bound.Finished -= OnFinished;
                bound.Restarted -= ResetPortrait;
                bound.LevelLoaded -= ResetPortrait;
                bound.Undone -= ResetExpression;
            }
            bound = null;
        }

        void Update()
        {
            // Checked every frame, so the portrait follows the HUD when its controller is assigned
            // or replaced after OnEnable.
            TryBind();
            float dt = Time.deltaTime;
            if (expressionFor > 0f)
            {
                expressionFor -= dt;
                if (expressionFor <= 0f) ResetExpression();
            }
            // The blink countdown keeps running while the eyes are closed, because the next
            // interval is scheduled at the moment a blink starts.
            blinkIn -= dt;
            if (IsBlinking)
            {
                closedFor -= dt;
                if (closedFor <= 0f) { IsBlinking = false; ApplyLayers(); }
                // While blinking, no new blink can start. Reopening reapplies the layers, so the
                // current mood's open sprite appears.
                return;
            }
            if (blinkIn > 0f) return;
            IsBlinking = true;
            closedFor = blinkDuration;
            ScheduleBlink();
            ApplyLayers();
        }

        void ScheduleBlink()
        {
            // The interval is forced above the blink length, so a blink always ends before the
            // next one is due. With the defaults it is uniform in 6–10 s, and if the maximum is
            // below the minimum it is fixed at the minimum.
            float minimum = Mathf.Max(blinkDuration + 0.01f, minBlinkInterval);
            ScheduledBlinkInterval = Random.Range(minimum, Mathf.Max(minimum, maxBlinkInterval));
            blinkIn = ScheduledBlinkInterval;
        }

        public void ResetPortrait()
        {
            IsBlinking = false;
            closedFor = 0f;
            ScheduleBlink();
            ResetExpression();
        }

        public void ResetExpression()
        {
            Mood = PortraitMood.Neutral;
            expressionFor = 0f;
            ApplyLayers();
        }

        public void ShowExpression(PortraitMood mood)
        {
            Mood = mood;
            // Neutral never times out, while any other mood reverts to Neutral after
            // expressionDuration seconds, 5 s by default.
            expressionFor = mood == PortraitMood.Neutral ? 0f : expressionDuration;
            ApplyLayers();
        }

        public void ShowReward()
        {
            ShowExpression(Random.value < 0.5f
                ? PortraitMood.Smile
                : PortraitMood.Pucker);
        }

        public void ShowLoss() { ShowExpression(PortraitMood.Sad); }

        public void ShowVictory() { ShowExpression(PortraitMood.Smile); }

        void OnStep(StepInfo step)
        {
            // A reward outranks a loss: a step with both a gain and a puddle shows only the reward
            // face.
            bool rewarded = step.gain > 0 ||
                (step.events & (StepEvents.Lamp | StepEvents.Grand | StepEvents.Vent))
                    != 0;
            if (rewarded) { ShowReward(); return; }

            bool lost = (step.events & (StepEvents.Puddle | StepEvents.StormFailed))
                != 0;
            if (lost) ShowLoss();
        }

        void OnFinished(GameStatus status)
        {
            if (status == GameStatus.Won) ShowVictory();
            else if (status == GameStatus.Lost) ShowLoss();
        }

        /// <summary>
        /// Each mood has an open and closed sprite pair. During a blink the closed sprite shows and
        /// the eyes layer is hidden, so a mood set mid-blink appears closed at once. Idle uses the
        /// neutral pair.
        /// </summary>
        public void ApplyLayers()
        {
            if (eyesLayer) eyesLayer.enabled = !IsBlinking;
            if (!expressionLayer) return;
            switch (Mood)
            {
                case PortraitMood.Smile:
                    expressionLayer.sprite = IsBlinking ? smileClosed : smileOpen;
                    break;
                case PortraitMood.Sad:
                    expressionLayer.sprite = IsBlinking ? sadClosed : sadOpen;
                    break;
                case PortraitMood.Pucker:
                    expressionLayer.sprite = IsBlinking ? puckerClosed : puckerOpen;
                    break;
                default:
                    expressionLayer.sprite = IsBlinking ? neutralClosed : neutralOpen;
                    break;
            }
        }
    }
}
