/*
 * Animates the player's visible body and torch. Place snaps the player to a cell instantly. DropIn
 * and Walk are coroutines that the caller runs; they move the root transform, pose the body each
 * frame and finish by starting Settle. The settle and deny handles, together with Walking, act as
 * busy flags: Update plays idle breathing only when all are clear, and Walk cancels the others so
 * that only one routine writes the body pose. Every pose is a multiple or offset of the base scale
 * and position captured in Awake, and ResetBody restores those bases exactly. SetTorch maps a fuel
 * fraction to flame size, light radii, ground glow and colour, and hides all of them when the
 * torch is lost.
 */
using System.Collections;
using UnityEngine;

namespace Solnorel
{
    /// <summary>
    /// Видимая часть игрока: шаг, сквиш и огонёк факела. Тело — отдельный трансформ, которому мы играем scale
    /// и локальную позицию (прыжок); в покое они возвращаются к исходным. Сам transform движется по пути хода.
    /// </summary>
    public class PlayerView : MonoBehaviour
    {
        [Header("Части")]
        [Tooltip("Что сплющивается/вытягивается (пивот — у ног).")]
        public Transform body;
        [Tooltip("Спрайты, которые отражаются при повороте.")]
        public Transform flipRoot;
        [Tooltip("Пламя факела — уменьшается вместе с огнём.")]
        public Transform torchFlame;
        [Tooltip("Свет факела во тьме.")]
        public DarkHole torchHole;
        [Tooltip("Широкий слабый ореол вокруг фонарщика (необязательно).")]
        public DarkHole torchHalo;
        [Tooltip("Пятно света на земле под фонарщиком (необязательно).")]
        public SpriteRenderer groundGlow;
        [Tooltip("Спрайты пламени и свечения факела, которые краснеют, когда масла мало.")]
        public SpriteRenderer[] torchTint;
        [Tooltip("Пыль при приземлении (необязательно).")]
        public ParticleSystem dust;
        /// <summary>
        /// Particles emitted on the last landing of a walk. Each earlier hop emits half of this, at
        /// least one, and DropIn emits twice this.
        /// </summary>
        public int dustPerLanding = 6;
        [Tooltip("Искры от факела (необязательно).")]
        public ParticleSystem embers;

        [Header("Ходьба")]
        [Tooltip("Длина одного прыжка, юниты. Длинная улица = несколько прыжков.")]
        public float hopLength = 0.5f;
        [Tooltip("Высота прыжка, юниты.")]
        public float hopHeight = 0.16f;
        [Tooltip("Секунд на юнит пути.")]
        public float secondsPerUnit = 0.3f;
        /// <summary>
        /// StepDuration clamps length × secondsPerUnit to these bounds. With 0.3 s per unit, a
        /// 0.5-unit step computes 0.15 s and is raised to 0.22 s. A 3-unit street computes 0.9 s
        /// and is capped at 0.6 s, so its hops just get shorter in time.
        /// </summary>
        public float minStepTime = 0.22f, maxStepTime = 0.6f;

        [Header("Сквиш")]
        [Tooltip("Присед перед прыжком и при приземлении.")]
        [Range(0, 0.5f)] public float squash = 0.2f;
        [Tooltip("Вытягивание в полёте.")]
        [Range(0, 0.5f)] public float stretch = 0.14f;
        [Tooltip("Пружинка после приземления, сек.")]
        public float settleTime = 0.22f;
        [Tooltip("Дыхание на месте (амплитуда масштаба).")]
        public float idleBreath = 0.025f;

        [Header("Факел")]
        [Tooltip("Радиус света факела при пустом и полном факеле (в размерах клетки).")]
        public Vector2 torchRadius = new Vector2(0.88f, 2.7f);
        /// <summary>
        /// Multiplier on the flame's captured base scale: x at empty fuel, y at full.
        /// </summary>
        public Vector2 flameScale = new Vector2(0.4f, 1.2f);
        [Tooltip("Цвет света при полном факеле и когда масла почти нет.")]
        public Color torchColorFull = new Color(1f, 0.74f, 0.42f);
        public Color torchColorLow = new Color(1f, 0.32f, 0.2f);
        [Tooltip("Ниже этой доли факела свет начинает краснеть.")]
        [Range(0, 1)] public float lowFraction = 0.4f;

        /// <summary>
        /// Scales both torch radii in SetTorch; it defaults to 1 when never set.
        /// </summary>
        public float CellSize { get; set; } = 1f;

        /// <summary>
        /// Captured once in Awake. Every squash, hop and shake is expressed relative to these
        /// values.
        /// </summary>
        Vector3 bodyBaseScale = Vector3.one;
        Vector3 bodyBasePos;
        Vector3 flameBaseScale = Vector3.one;
        Vector3 groundGlowBase = Vector3.one;
        /// <summary>
        /// Cached so that Face rewrites the scale only when the direction actually changes.
        /// </summary>
        bool facingLeft;
        /// <summary>
        /// Adds a random offset of 0 to 6 seconds to the breathing sine.
        /// </summary>
        float idlePhase;
        bool lost;
        /// <summary>
        /// Handles of the running Settle and DenyRoutine. Each routine clears its own handle when
        /// it finishes, and Update treats a non-null handle as busy.
        /// </summary>
        Coroutine settle, deny;

        /// <summary>
        /// True while DropIn is falling or Walk is moving. It blocks Deny and idle breathing.
        /// </summary>
        public bool Walking { get; private set; }

        void Awake()
        {
            // Without an assigned body, the component's own transform is animated instead.
            if (body == null) body = transform;
            bodyBaseScale = body.localScale;
            bodyBasePos = body.localPosition;
            if (torchFlame != null) flameBaseScale = torchFlame.localScale;
            if (groundGlow != null) groundGlowBase = groundGlow.transform.localScale;
            idlePhase = Random.value * 6f;
        }

        void Update()
        {
            if (Walking || settle != null || deny != null || body == null) return;
            // Breathing runs at 2.4 rad/s. Height grows by breath while width shrinks by half as
            // much, so with idleBreath 0.025 the peak is y ×1.025 and x ×0.9875.
            var breath = Mathf.Sin((Time.time + idlePhase) * 2.4f) * idleBreath;
            body.localScale = new Vector3(bodyBaseScale.x * (1 - breath * 0.5f), bodyBaseScale.y * (1 + breath), bodyBaseScale.z);
        }

        /// <summary>Мгновенно встать в клетку, без анимации (старт уровня, перезапуск, возврат назад).</summary>
        public void Place(Vector3 world)
        {
            // StopAllCoroutines does not clear the stored handles. Without nulling them, Update
            // would see stale handles and never resume breathing.
            StopAllCoroutines();
            settle = deny = null;
            Walking = false;
            transform.position = world;
            // Clears any mid-hop lift or squash left by the stopped routine.
            ResetBody();
        }

        void ResetBody()
        {
            if (body != null) body.localScale = bodyBaseScale;
            if (body != null) body.localPosition = bodyBasePos;
        }

        /// <summary>Развернуть спрайт туда, куда пошли. Факел и всё, что в flipRoot — зеркалятся вместе с телом.</summary>
        public void Face(float dx)
        {
            // Near-vertical moves and a missing flipRoot keep the current facing.
            if (Mathf.Abs(dx) < 0.01f || flipRoot == null) return;
            bool left = dx < 0;
            if (left == facingLeft) return;
            facingLeft = left;
            var s = flipRoot.localScale;
            // Only the sign changes, so any authored width of flipRoot is preserved.
            s.x = Mathf.Abs(s.x) * (left ? -1 : 1);
            flipRoot.localScale = s;
        }

        /// <summary>Появление на поле (старт уровня): падает в клетку и классно сплющивается при приземлении.</summary>
        public IEnumerator DropIn(Vector3 target, float height = 3f, float time = 0.5f)
        {
            StopAllCoroutines();
            settle = deny = null;
            // Walking is set so that Deny and breathing stay off during the fall.
            Walking = true;
            for (float t = 0; t < time; t += Time.deltaTime)
            {
                var k = t / time;
                // The height follows 1 − k², which starts slow and accelerates like a fall. For
                // example, with height 3 at k = 0.5 the player is 2.25 units above the target.
                transform.position = target + Vector3.up * (height * (1 - k * k));
                // The body stretches linearly during the fall and reaches full stretch just before
                // landing.
                if (body != null)
                    body.localScale = new Vector3(bodyBaseScale.x * (1 - stretch * 0.6f * k),
                                                  bodyBaseScale.y * (1 + stretch * k), bodyBaseScale.z);
                yield return null;
            }
            // The loop exits before k reaches 1, so the final position is snapped exactly.
            transform.position = target;
            Walking = false;
            if (dust != null) dust.Emit(dustPerLanding * 2);
            // Settle starts at full squash (damp = 1 at k = 0), so the stretched body jumps
            // straight into the landing squash.
            settle = StartCoroutine(Settle());
        }

        public float StepDuration(float length) => Mathf.Clamp(length * secondsPerUnit, minStepTime, maxStepTime);

        /// <summary>Ход длиной length по path (0..1 → мир), до end; длинный путь делится на несколько прыжков.</summary>
        public IEnumerator Walk(System.Func<float, Vector3> path, float length, Vector3 end)
        {
            // An unfinished settle or shake would write body scale every frame alongside ApplyHop,
            // so both are cancelled first.
            if (settle != null) { StopCoroutine(settle); settle = null; }
            if (deny != null) { StopCoroutine(deny); deny = null; }
            Walking = true;
            var hops = Mathf.Max(1, Mathf.RoundToInt(length / Mathf.Max(0.05f, hopLength)));
            var total = StepDuration(length);
            // Every hop gets an equal share of the clamped total time.
            var hopTime = total / hops;
            var start = transform.position;
            // Путь сдвигается аддитивной поправкой, чтобы начинаться в текущей позиции и кончаться ровно в `end`.
            var pathStart = path(0);
            var pathEnd = path(1);
            for (var h = 0; h < hops; h++)
            {
                for (float t = 0; t < hopTime; t += Time.deltaTime)
                {
                    var k = t / hopTime;
                    // Easing is applied within each hop, so progress slows at every landing. For
                    // example, with 3 hops, hop 1 at k = 0.5 gives (1 + ease(0.5)) / 3.
                    var sub = (h + Juice.EaseInOutSine(k)) / hops;
                    var p = path(sub);
                    // The offset blends from start − path(0) to end − path(1). At sub = 0 the
                    // point is exactly start, and at sub = 1 it is exactly end.
                    p += Vector3.Lerp(start - pathStart, end - pathEnd, sub);
                    // The facing is taken from the movement since the previous frame, before the
                    // new position is assigned.
                    Face(p.x - transform.position.x);
                    transform.position = p;
                    ApplyHop(k);
                    yield return null;
                }
                // Intermediate landings get smaller puffs than the final one.
                if (dust != null) dust.Emit(h == hops - 1 ? dustPerLanding : Mathf.Max(1, dustPerLanding / 2));
            }
            // The inner loop stops short of k = 1, so the end is snapped. The last hop pose is
            // left for Settle to take over.
            transform.position = end;
            Walking = false;
            settle = StartCoroutine(Settle());
        }

        // Поза локального тела за один прыжок, k∈[0,1]: присед → дуга с растяжением → сплющивание при приземлении.
        void ApplyHop(float k)
        {
            if (body == null) return;
            // The lift stays zero while k ≤ 0.12 and again from k ≥ 0.88. It peaks at k = 0.5,
            // where the clamped fraction is 0.5 and the sine is 1.
            var lift = hopHeight * Mathf.Sin(Mathf.PI * Mathf.Clamp01((k - 0.12f) / 0.76f));
            body.localPosition = bodyBasePos + Vector3.up * lift;
            Vector2 s;
            // The crouch holds a constant squash during the first 12% of the hop.
            if (k < 0.12f) s = new Vector2(1 + squash, 1 - squash);
            else if (k < 0.45f) s = Vector2.Lerp(new Vector2(1 + squash, 1 - squash), new Vector2(1 - stretch * 0.6f, 1 + stretch), (k - 0.12f) / 0.33f);
            else if (k < 0.82f) s = Vector2.Lerp(new Vector2(1 - stretch * 0.6f, 1 + stretch), Vector2.one, (k - 0.45f) / 0.37f);
            else s = Vector2.Lerp(Vector2.one, new Vector2(1 + squash, 1 - squash), (k - 0.82f) / 0.18f);
            // Only x and y are scaled; z keeps its base value.
            body.localScale = new Vector3(bodyBaseScale.x * s.x, bodyBaseScale.y * s.y, bodyBaseScale.z);
        }

        // Пружинка: масштаб тела колеблется вокруг покоя и затухает.
        IEnumerator Settle()
        {
            for (float t = 0; t < settleTime; t += Time.deltaTime)
            {
                var k = t / settleTime;
                // damp = cos(2.5πk)(1 − k). It is 1 at k = 0 (squash), 0 at k = 0.2, and −0.6 at k
                // = 0.4 (stretch), fading to nothing at the end.
                var damp = Mathf.Cos(k * Mathf.PI * 2.5f) * (1 - k);
                var sy = 1 - squash * damp;
                var sx = 1 + squash * 0.7f * damp;
                if (body != null)
                {
                    body.localScale = new Vector3(bodyBaseScale.x * sx, bodyBaseScale.y * sy, bodyBaseScale.z);
                    // The last Walk frame can leave a small lift because k never reaches 1, so the
                    // position is pinned to the base.
                    body.localPosition = bodyBasePos;
                }
                yield return null;
            }
            // Ends on the exact base pose rather than the last damped sample.
            ResetBody();
            settle = null;
        }

        /// <summary>Уперлась в край/стену/столб — встряхивание без движения, и никаких «нырков».</summary>
        public void Deny()
        {
            // Refused mid-walk. It also needs a body because DenyRoutine uses it unchecked.
            if (Walking || body == null) return;
            // A repeated Deny restarts the shake instead of stacking a second one.
            if (deny != null) StopCoroutine(deny);
            deny = StartCoroutine(DenyRoutine());
        }

        IEnumerator DenyRoutine()
        {
            const float duration = 0.32f;
            for (float t = 0; t < duration; t += Time.deltaTime)
            {
                var k = t / duration;
                // The sideways sine covers 6π over the duration, which makes three full shakes of
                // 0.05 units that decay linearly.
                body.localPosition = bodyBasePos + Vector3.right * (Mathf.Sin(k * Mathf.PI * 6) * 0.05f * (1 - k));
                // Adds a 6% squash that fades with the shake.
                body.localScale = new Vector3(bodyBaseScale.x * (1 + 0.06f * (1 - k)), bodyBaseScale.y * (1 - 0.06f * (1 - k)), bodyBaseScale.z);
                yield return null;
            }
            ResetBody();
            deny = null;
        }

        /// <summary>Факел и свет — от остатка топлива; ниже порога свет краснеет, погасший факел гасит всё.</summary>
        public void SetTorch(float frac, bool isLost)
        {
            lost = isLost;
            if (torchFlame != null)
            {
                torchFlame.gameObject.SetActive(!lost);
                // The scale is still updated while the flame is hidden. Mathf.Lerp clamps frac to
                // the 0..1 range.
                torchFlame.localScale = flameBaseScale * Mathf.Lerp(flameScale.x, flameScale.y, frac);
            }
            if (embers != null)
            {
                // Play and Stop are called only when the state actually changes, so running embers
                // are not restarted every call.
                if (lost && embers.isPlaying) embers.Stop();
                else if (!lost && !embers.isPlaying) embers.Play();
            }
            if (torchHole != null)
            {
                torchHole.gameObject.SetActive(!lost);
                // For example, frac 0.5 gives lerp(0.88, 2.7) = 1.79 cells, multiplied by
                // CellSize.
                torchHole.radius = Mathf.Lerp(torchRadius.x, torchRadius.y, frac) * CellSize;
                torchHole.ApplyRadius();
            }
            if (torchHalo != null)
            {
                torchHalo.gameObject.SetActive(!lost);
                torchHalo.radius = Mathf.Lerp(torchRadius.x, torchRadius.y, frac) * CellSize * 1.9f;
                torchHalo.ApplyRadius();
            }
            // A lowFraction near zero would divide by almost nothing, so the reddening is disabled
            // instead.
            var heat = lowFraction > 0.001f ? Mathf.Clamp01(1 - frac / lowFraction) : 0f;
            var c = Color.Lerp(torchColorFull, torchColorLow, heat);
            if (torchHole != null && torchHole.Light != null) torchHole.Light.color = c;
            if (torchHalo != null && torchHalo.Light != null) torchHalo.Light.color = c;
            if (groundGlow != null)
            {
                groundGlow.gameObject.SetActive(!lost);
                var gc = c;
                // Keeps the glow's own alpha; only the hue follows the torch.
                gc.a = groundGlow.color.a;
                groundGlow.color = gc;
                // The glow shrinks to 55% of its base size at empty fuel.
                groundGlow.transform.localScale = groundGlowBase * Mathf.Lerp(0.55f, 1f, frac);
            }
            if (torchTint != null)
                foreach (var r in torchTint)
                {
                    if (r == null) continue;
                    // Sprites go from untinted white toward the low colour, but at most 80% of the
                    // way.
                    var oc = Color.Lerp(Color.white, torchColorLow, heat * 0.8f);
                    oc.a = r.color.a;
                    r.color = oc;
                }
        }
    }
}
