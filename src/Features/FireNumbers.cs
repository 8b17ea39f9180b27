/*
 * Floats numbers in a canvas layer above world cells where flame is spent or gained. It also shows
 * the flame cost of the hovered route and badges over cells that change the flame. Install puts
 * the layer under a canvas. Start subscribes to the controller's events and builds the route-cost
 * panel. Each world point becomes a spot on the layer through ToLocal, which projects a board node
 * through the world camera. Every LateUpdate moves the cost panel and the badges again, and each
 * floating number follows its cell in its own coroutine until it fades or leaves the view.
 */
using System.Collections;
using System.Collections.Generic;
using Solnorel.PerspectiveLevels;
using UnityEngine;
using UnityEngine.UI;

namespace Solnorel.Features
{
    /// <summary>Numbers that rise off the world above the spots where flame
    /// changed, spent or restored, the cost of the hovered route, plus a small
    /// badge over the cells that change the flame while they are still
    /// unused.</summary>
    public sealed class FireNumbers : MonoBehaviour
    {
        public GameController controller;
        public PerspectivePresentation presentation;

        public float riseSeconds = 1.25f;
        public float risePixels = 95f;
        public bool showBadges = true;

        RectTransform layer;
        Font font;
        Text preview;
        Image previewBack;
        readonly Dictionary<int, Text> badges = new Dictionary<int, Text>();

        public static FireNumbers Install(Canvas canvas, GameController controller,
            PerspectivePresentation presentation)
        {
            // Returns null when any part is missing, so callers must check the result.
            if (!canvas || !controller || !presentation) return null;

            // It sits under the other layers of the canvas, so it does not
            // cover the interface.
            var host = UiKit.Stretch(
                UiKit.Box("Fire numbers (runtime)", canvas.transform), 0f);
            // As the first sibling it draws before, and so beneath, every other child of the
            // canvas.
            host.SetAsFirstSibling();

            var numbers = host.gameObject.AddComponent<FireNumbers>();
            numbers.controller = controller;
            numbers.presentation = presentation;
            numbers.layer = host;
            numbers.font = UiKit.FontFrom(canvas);
            return numbers;
        }

        void Start()
        {
            // Start uses the controller without a null check, so it must be set before the first
            // frame. OnDestroy removes each handler again.
            controller.Stepped += OnStep;
            controller.Floater += OnFloater;
            controller.LevelLoaded += RebuildBadges;
            controller.StateChanged += RefreshBadges;
            controller.Restarted += RefreshBadges;
            controller.Undone += RefreshBadges;

            previewBack = UiKit.Panel("Route cost", layer,
                new Color(0.10f, 0.075f, 0.05f, 0.82f), false);
            previewBack.rectTransform.sizeDelta = new Vector2(120f, 46f);
            preview = UiKit.Label("Text", previewBack.transform, font, "", 30,
                UiKit.Cream, TextAnchor.MiddleCenter);
            UiKit.Stretch(preview.rectTransform, 0f);
            previewBack.gameObject.SetActive(false);

            RebuildBadges();
        }

        void OnDestroy()
        {
            // When the controller has already been destroyed, there is nothing to unsubscribe
            // from.
            if (!controller) return;
            controller.Stepped -= OnStep;
            controller.Floater -= OnFloater;
            controller.LevelLoaded -= RebuildBadges;
            controller.StateChanged -= RefreshBadges;
            controller.Restarted -= RefreshBadges;
            controller.Undone -= RefreshBadges;
        }

        Camera Cam => presentation ? presentation.worldCamera : null;
        PerspectiveBoard Board => presentation ? presentation.ActiveBoard : null;

        /// <summary>
        /// Gives false when the board or camera is missing, when the node is out of range or
        /// destroyed, or when the point is behind the camera. Otherwise it gives the point's
        /// position in the layer's local space. The null camera argument fits a screen-space
        /// overlay canvas.
        /// </summary>
        bool ToLocal(int node, float lift, out Vector2 local)
        {
            local = default;
            var board = Board;
            var cam = Cam;
            if (!board || !cam || node < 0 || node >= board.nodes.Length ||
                !board.nodes[node]) return false;

            var at = board.nodes[node].transform.position + Vector3.up * lift;
            var screen = cam.WorldToScreenPoint(at);
            if (screen.z < 0f) return false;
            return RectTransformUtility.ScreenPointToLocalPointInRectangle(
                layer, screen, null, out local);
        }

        void OnStep(StepInfo step)
        {
            // A step loses the flame it burns to stand there.
            var cost = controller.Map != null ? controller.Map.nodes[step.to].cost : 0;
            if (cost > 0) StartCoroutine(Float(step.to, "−" + controller.Rules.Fire(cost),
                UiKit.Loss, 0.20f, 0f));
        }

        void OnFloater(int node, string text, FloaterTone tone)
        {
            // Gas floaters use the gain colour; every other tone uses pale blue. They wait longer
            // and start 34 pixels higher than step costs, so the two do not overlap.
            StartCoroutine(Float(node, text,
                tone == FloaterTone.Gas
                    ? UiKit.Gain
                    : new Color(0.70f, 0.90f, 1f), 0.32f, 34f));
        }

        /// <summary>
        /// t runs from 0 to 1 over riseSeconds. The rise is 1 − (1 − t)²: at t = 0.5 that is 0.75,
        /// which is 71.25 pixels with the default 95. The label fades in over the first 15 %, stays
        /// solid until 0.6, then fades out, so at t = 0.8 its alpha is 0.5. Its scale pops from 0.6
        /// to 1.08 and settles back to 1.
        /// </summary>
        IEnumerator Float(int node, string text, Color color, float delay, float extraLift)
        {
            if (delay > 0f) yield return new WaitForSeconds(delay);

            var label = UiKit.Label("Floater", layer, font, text, 40, color,
                TextAnchor.MiddleCenter);
            label.rectTransform.sizeDelta = new Vector2(320f, 60f);
            var outline = UiKit.Border(label.gameObject,
                new Color(0.06f, 0.04f, 0.02f, 0.95f), 2f);
            UiTextGlow.Attach(label, color, 0.6f, 7f);

            var t = 0f;
            while (t < 1f)
            {
                // The position is worked out again every frame, so the number stays over its cell
                // when the camera moves. A failed placement ends the loop, and the label is
                // destroyed at once.
                if (!ToLocal(node, 1.6f, out var at))
                {
                    // The cell went off camera, so the number goes away.
                    break;
                }

                // Starts fast and eases off at the end.
                var lift = 1f - (1f - t) * (1f - t);
                label.rectTransform.anchoredPosition =
                    at + Vector2.up * (extraLift + lift * risePixels);

                var fade = t < 0.15f ? t / 0.15f : 1f - Mathf.InverseLerp(0.6f, 1f, t);
                label.color = new Color(color.r, color.g, color.b, fade);
                outline.effectColor = new Color(0.06f, 0.04f, 0.02f, 0.95f * fade);
                label.rectTransform.localScale = Vector3.one *
                    (t < 0.15f
                        ? Mathf.Lerp(0.6f, 1.08f, t / 0.15f)
                        : Mathf.Lerp(1.08f, 1f, (t - 0.15f) / 0.85f));

                yield return null;
                // t grows only after the first frame is drawn, so the label starts invisible at
                // scale 0.6.
                t += Time.deltaTime / riseSeconds;
            }
            Destroy(label.gameObject);
        }

        void LateUpdate()
        {
            UpdatePreview();
            PlaceBadges();
        }

        void UpdatePreview()
        {
            if (!previewBack) return;
            // The panel hides outside play, during a walk, with no hovered node or route, or when
            // the hovered cell cannot be placed on screen.
            if (controller.State == null || controller.Status != GameStatus.Playing ||
                controller.Walking || controller.HoverNode < 0 ||
                controller.HoverPath.Count == 0 ||
                !ToLocal(controller.HoverNode, 2.4f, out var at))
            {
                previewBack.gameObject.SetActive(false);
                return;
            }

            var cost = controller.HoverCost;
            var left = controller.State.flame - cost;
            // Danger means the route costs more than the flame holds, or empties it before every
            // lamp is lit. For example, flame 5 and cost 5 leave 0; 2 lamps lit plus 1 new on the
            // route makes 3, fewer than 4 lamps, so it is danger.
            var danger = left < 0 ||
                         (left == 0 &&
                          controller.State.LitCount + CountNewLamps() <
                          controller.Map.LampCount);

            // Only a result equal to false marks danger.
            if (GameRules.StormLightsAtEnd(controller.Map, controller.Rules,
                    controller.State, controller.HoverPath) == false)
            {
                danger = true;
            }

            var rules = controller.Rules;
            // A positive cost is a loss and shows "−", a negative cost is a gain and shows "+",
            // and zero shows "±0".
            preview.text = cost > 0 ? "−" + rules.Fire(cost)
                         : cost < 0 ? "+" + rules.Fire(-cost)
                         : "±0";
            // A gain always shows in the gain colour, even when danger is set.
            preview.color = cost < 0 ? UiKit.Gain : (danger ? UiKit.Loss : UiKit.Cream);
            // The panel is the text width plus 30 pixels of padding, but never narrower than 84.
            previewBack.rectTransform.sizeDelta = new Vector2(
                Mathf.Max(84f, preview.preferredWidth + 30f), 46f);
            previewBack.rectTransform.anchoredPosition = at + new Vector2(0f, 30f);
            previewBack.gameObject.SetActive(true);
        }

        /// <summary>
        /// Counts the lamp cells on the hovered route whose lamp is not yet lit. A lamp index below
        /// 0 means the cell has no lamp.
        /// </summary>
        int CountNewLamps()
        {
            var n = 0;
            var map = controller.Map;
            var state = controller.State;
            foreach (var node in controller.HoverPath)
            {
                var index = map.lampIndex[node];
                if (index >= 0 && !GameState.Has(state.lit, index)) n++;
            }
            return n;
        }

        void RebuildBadges()
        {
            // The chip is the label's parent, so destroying it removes the label too.
            foreach (var badge in badges.Values)
                if (badge) Destroy(badge.transform.parent.gameObject);
            badges.Clear();
            // The old badges are cleared before this check, so turning badges off or losing the
            // map leaves none behind.
            if (!showBadges || controller.Map == null || !layer) return;

            var map = controller.Map;
            var rules = controller.Rules;
            for (var i = 0; i < map.NodeCount; i++)
            {
                var cell = map.nodes[i];
                string text = null;
                Color color = UiKit.Cream;
                // The first match wins: puddle, then vent, then brazier, then storm lamp. A cell
                // gets at most one badge.
                if (cell.kind == CellKind.Puddle)
                {
                    text = "−" + rules.Fire(cell.cost);
                    color = UiKit.Loss;
                }
                else if (cell.vent)
                {
                    text = "+" + rules.Fire(rules.ventGain);
                    color = UiKit.Gain;
                }
                else if (cell.brazier)
                {
                    text = "+" + rules.Fire(rules.brazierGain);
                    color = UiKit.Gain;
                }
                else if (cell.lamp == LampKind.Storm)
                {
                    // A storm lamp shows the least fire it asks for, taken from the rules.
                    text = "≥" + rules.Fire(rules.StormFire);
                    color = new Color(0.70f, 0.90f, 1f);
                }
                if (text == null) continue;

                var chip = UiKit.Panel("Badge " + i, layer,
                    new Color(0.10f, 0.075f, 0.05f, 0.70f), false);
                chip.rectTransform.sizeDelta = new Vector2(64f, 34f);
                var label = UiKit.Label("Text", chip.transform, font, text, 24, color,
                    TextAnchor.MiddleCenter);
                UiKit.Stretch(label.rectTransform, 0f);
                // Badges are keyed by node index. Refresh and placement reach the chip through the
                // label's parent.
                badges[i] = label;
                UiTextGlow.Attach(label, color, 0.4f, 5f);
            }
            // Hides already-used cells at once, for example after a level loads mid-state.
            RefreshBadges();
        }

        void RefreshBadges()
        {
            // With no map or state, every badge keeps its last visibility.
            if (controller.Map == null || controller.State == null) return;
            var map = controller.Map;
            var state = controller.State;
            foreach (var pair in badges)
            {
                if (!pair.Value) continue;
                var node = pair.Key;
                // The checks run in turn, and each one that applies overwrites used, so the last
                // index set on a cell decides. A badge with no such index is never hidden.
                var used = false;
                if (map.ventIndex[node] >= 0)
                    used = GameState.Has(state.vents, map.ventIndex[node]);
                if (map.brazierIndex[node] >= 0)
                    used = GameState.Has(state.braziers, map.brazierIndex[node]);
                if (map.nodes[node].lamp == LampKind.Storm && map.lampIndex[node] >= 0)
                    used = GameState.Has(state.lit, map.lampIndex[node]);
                pair.Value.transform.parent.gameObject.SetActive(!used);
            }
        }

        void PlaceBadges()
        {
            foreach (var pair in badges)
            {
                // Hidden, used chips and destroyed labels are skipped.
                if (!pair.Value || !pair.Value.transform.parent.gameObject.activeSelf) continue;
                // The badge sits just above the cell's base and is shifted 26 pixels down below
                // it.
                var placed = ToLocal(pair.Key, 0.05f, out var at);
                // A badge whose cell is behind the camera, or whose board is gone, shrinks away
                // until it can be placed again.
                pair.Value.transform.parent.localScale = placed ? Vector3.one : Vector3.zero;
                // A badge that cannot be placed keeps its old position while it is shrunk to
                // nothing.
                if (!placed) continue;
                ((RectTransform)pair.Value.transform.parent).anchoredPosition =
                    at + new Vector2(0f, -26f);
            }
        }
    }
}
