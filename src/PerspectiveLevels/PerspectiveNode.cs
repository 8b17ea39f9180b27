/*
 * Draws one graph cell from the game state: it picks the sprite and tint from whether the cell is
 * lit, hides a taken key, switches a flame light, raises a bridge or fades its sprites, and shows
 * a path marker. Refresh reads HexMap's per-node tables at this node's index; in the brazier, key
 * and bridge tables a negative entry means the cell lacks that feature. raisedShown keeps the
 * raise fade from being applied more than once per change.
 */
using Solnorel.Features;
using UnityEngine;

namespace Solnorel.PerspectiveLevels
{
    /// <summary>
    /// Visual face of a graph cell: its artwork, a pool of light for a lit lamp and a path marker.
    /// Gameplay stays in HexMap/GameState/GameController; this component only draws it.
    /// </summary>
    public sealed class PerspectiveNode : MonoBehaviour
    {
        /// <summary>
        /// Index into map.nodes and into every per-node table read by Refresh.
        /// </summary>
        public int index;
        public SpriteRenderer artwork;
        public SpriteRenderer floor;
        public SpriteRenderer marker;
        [Tooltip("Tint the supplied drawing to distinguish active and spent/unlit states.")]
        public bool tintSharedSpriteState;
        public Color inactiveTint = Color.white;
        public Color activeTint = Color.white;
        public Sprite inactiveSprite, activeSprite;
        public GameObject lightPool;
        [HideInInspector] public bool hasCell;
        [HideInInspector] public Vector2Int cell;
        [HideInInspector] public string kind;
        /// <summary>
        /// The raised state last shown, so the fade or raise runs only when the state changes.
        /// </summary>
        bool raisedShown;

        public void Refresh(GameController game)
        {
            HexMap map = game.Map;
            GameState state = game.State;
            HexCell source = map.nodes[index];
            bool direct = GameState.Has(state.lit, map.lampIndex[index]);
            bool vent = GameState.Has(state.vents, map.ventIndex[index]);
            bool isBrazier = map.brazierIndex[index] >= 0;
            // A brazier counts as lit while its index is absent from state.braziers.
            bool brazierLit = isBrazier && !GameState.Has(state.braziers, map.brazierIndex[index]);
            bool isKey = map.keyIndex[index] >= 0;
            bool keyTaken = isKey && GameState.Has(state.keys, map.keyIndex[index]);
            bool isGate = source.kind == CellKind.Gate;
            bool open = isGate && state.HasKey;

            // Lighting by priority: a brazier uses its own state, a gate is lit when open,
            // anything else when its lamp or a vent is on.
            bool lit = isBrazier ? brazierLit : isGate ? open : (direct || vent);
            // The active sprite is used only when lit and assigned; otherwise the inactive sprite.
            if (artwork && inactiveSprite) artwork.sprite = lit && activeSprite ? activeSprite : inactiveSprite;
            if (artwork && tintSharedSpriteState)
            {
                var tint = lit ? activeTint : inactiveTint;
                // The tint replaces the alpha, so a bridge shown raised without a deck keeps its fade.
                if (raisedShown && !GetComponent<PerspectiveBridge>()) tint.a *= 0.3f;
                artwork.color = tint;
            }
            // A collected key's artwork is hidden.
            if (artwork && isKey) artwork.enabled = !keyTaken;
            // The light pool shows only for a lit lamp or brazier, not for vent light or an open
            // gate.
            bool local = isBrazier ? brazierLit : direct;
            if (lightPool)
            {
                lightPool.SetActive(local);
                // FlameLight is added once, and its settings are fixed by whether this cell was a
                // brazier when first lit.
                if (local && !lightPool.GetComponent<FlameLight>())
                {
                    var fire = lightPool.AddComponent<FlameLight>();
                    fire.intensity = isBrazier ? 0.9f : 0.75f;
                    fire.radius = isBrazier ? 4.5f : 5f;
                    fire.flicker = isBrazier ? 0.14f : 0.06f;
                    fire.offset = Vector3.up * (isBrazier ? 1.1f : 2.2f);
                }
            }

            // A raised bridge lifts its leaves; a bridge cell without a deck fades its sprites instead.
            int span = map.bridgeIndex[index];
            if (span >= 0)
            {
                bool up = GameState.Has(state.raised, span);
                if (up != raisedShown)
                {
                    raisedShown = up;
                    var deck = GetComponent<PerspectiveBridge>();
                    if (deck) deck.SetRaised(up);
                    else foreach (var r in GetComponentsInChildren<SpriteRenderer>(true))
                    {
                        if (r == marker) continue;
                        if (lightPool && r.transform.IsChildOf(lightPool.transform)) continue;
                        var c = r.color;
                        // Dividing by 0.3 undoes the earlier fade: alpha 1 becomes 0.3, then 1
                        // again; Clamp01 caps it at 1.
                        c.a = up ? c.a * 0.3f : Mathf.Clamp01(c.a / 0.3f);
                        r.color = c;
                    }
                }
            }

            bool hint = game.HintPath.Contains(index);
            // Hover marks only the last cell of the hover path.
            bool hover = game.HoverPath.Count > 0 && game.HoverPath[game.HoverPath.Count - 1] == index;
            bool reachable = game.IsReachable(index);
            if (marker)
            {
                marker.enabled = hint || hover || reachable;
                // Priority is hint, then hover, then merely reachable, which gets the faintest
                // colour.
                marker.color = hint ? new Color(0.4f, 0.85f, 0.9f, 0.66f)
                             : hover ? new Color(1f, 0.78f, 0.27f, 0.68f)
                             : new Color(0.88f, 0.67f, 0.29f, 0.22f);
            }
        }
    }
}
