/*
 * Animates a character's legs by rotating two leg transforms about their own pivots around the
 * pose captured in Awake. Other code sets Walking; Update blends a weight toward it, advances or
 * settles a phase, and applies opposite swings to the two legs. LateUpdate keeps both leg sprites
 * sorted just behind the body.
 */
using UnityEngine;

namespace Solnorel.Features
{
    /// <summary>
    /// Шаг героя без анимации: ноги — отдельные спрайты, качнутые на суставе в шаге.
    /// Качание — чистый поворот рисунка вокруг точки сустава.
    /// </summary>
    public sealed class WalkRig : MonoBehaviour
    {
        [Range(0f, 60f)]
        public float swingDegrees = 26f; // амплитуда качания ног, градусы

        [Tooltip("Полных шагов (циклов ног) за секунду.")]
        [Min(0.1f)]
        public float cyclesPerSecond = 2.1f;

        [Tooltip("На сколько нога приподнимается на махе вперёд (в единицах мира).")]
        [Range(0f, 0.2f)]
        public float lift = 0.03f;

        public Transform frontLeg;
        public Transform backLeg;

        [Tooltip("Спрайт тела. Ноги рисуются за ним (порядок сортировки тела меняется каждый кадр).")]
        public SpriteRenderer body;

        public bool Walking { get; set; }

        private float phase;
        private float weight;

        private Vector3 frontRest;
        private Vector3 backRest;
        private Quaternion frontRot;
        private Quaternion backRot;
        private SpriteRenderer frontSr;
        private SpriteRenderer backSr;

        /// <summary>
        /// The rest pose is read once here, so later swings and lifts are offsets from the pose the
        /// legs had at load.
        /// </summary>
        private void Awake()
        {
            if (frontLeg)
            {
                frontRest = frontLeg.localPosition;
                frontRot = frontLeg.localRotation;
                frontSr = frontLeg.GetComponent<SpriteRenderer>();
            }
            if (backLeg)
            {
                backRest = backLeg.localPosition;
                backRot = backLeg.localRotation;
                backSr = backLeg.GetComponent<SpriteRenderer>();
            }
        }

        private void Update()
        {
            // At 6 per second the swing fades in or out over about a sixth of a second, not
            // instantly.
            weight = Mathf.MoveTowards(weight, Walking ? 1f : 0f, Time.deltaTime * 6f);
            // One cycle is 2π radians, so at 2.1 cycles per second the phase grows by about 13.2
            // radians per second.
            if (Walking) phase += Time.deltaTime * cyclesPerSecond * 2f * Mathf.PI;
            else phase = Mathf.Lerp(phase, Mathf.Round(phase / Mathf.PI) * Mathf.PI, Time.deltaTime * 8f);

            float sin = Mathf.Sin(phase) * weight;
            Pose(frontLeg, frontRest, frontRot, sin);
            // The back leg takes the negated value, so the two legs always swing opposite each
            // other.
            Pose(backLeg, backRest, backRot, -sin);
        }

        private void LateUpdate()
        {
            if (!body) return;
            // Running after Update lets this follow a body sorting order changed during the frame;
            // the front leg is one below the body and the back leg two below.
            if (frontSr) frontSr.sortingOrder = body.sortingOrder - 1;
            if (backSr) backSr.sortingOrder = body.sortingOrder - 2;
        }

        private void Pose(Transform leg, Vector3 rest, Quaternion rot, float s)
        {
            if (!leg) return;
            leg.localRotation = rot * Quaternion.Euler(0f, 0f, s * swingDegrees);
            // Only positive values lift, so the front leg rises during the first half of each
            // cycle and the back leg during the second.
            leg.localPosition = rest + Vector3.up * (Mathf.Max(0f, s) * lift);
        }
    }
}
