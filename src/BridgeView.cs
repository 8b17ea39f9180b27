using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Solnorel
{
    /// <summary>
    /// Разводной мост на клетке B: настил к каждому проходимому соседу и пролёт, который
    /// поднимается, когда фонарщик сходит с моста. Поднятый мост гасит настил.
    /// </summary>
    public class BridgeView : MonoBehaviour
    {
        [Tooltip("Образец доски настила: спрайт длиной в один юнит вдоль X, пивот у левого края. Сам скрыт, к соседям кладутся его копии.")]
        public SpriteRenderer deck;
        [Tooltip("Пролёт над клеткой — поднимается.")]
        public Transform leaf;
        [Tooltip("Насколько поднимается пролёт, юниты.")]
        public float liftHeight = 0.35f;
        [Tooltip("Прозрачность настила у поднятого моста.")]
        [Range(0f, 1f)] public float raisedAlpha = 0.2f;
        public float raiseTime = 0.45f;

        [SerializeField, HideInInspector] private List<SpriteRenderer> planks = new List<SpriteRenderer>();
        private Vector3 leafBase;
        private bool leafRead;
        private float lift;
        private Coroutine anim;

        /// <summary>Кладёт по доске от центра моста к центру каждого соседа.</summary>
        public void Setup(CellView cell, List<CellView> walkableNeighbours)
        {
            if (deck == null) return;
            deck.gameObject.SetActive(false);
            var parent = deck.transform.parent;
            Vector3 a = parent.InverseTransformPoint(cell.Center);
            // Planks from an earlier build are reused, so a rebuild does not pile up copies.
            for (int i = 0; i < walkableNeighbours.Count; i++)
            {
                if (i == planks.Count) planks.Add(Instantiate(deck, parent));
                var t = planks[i].transform;
                Vector3 d = parent.InverseTransformPoint(walkableNeighbours[i].Center) - a;
                d.z = 0f;
                t.gameObject.SetActive(true);
                t.localPosition = new Vector3(a.x, a.y, deck.transform.localPosition.z);
                t.localRotation = Quaternion.Euler(0f, 0f, Vector2.SignedAngle(Vector2.right, d));
                t.localScale = new Vector3(d.magnitude, deck.transform.localScale.y, 1f);
            }
            for (int i = walkableNeighbours.Count; i < planks.Count; i++) planks[i].gameObject.SetActive(false);
            Pose();
        }

        public void SetRaised(bool up, bool animate)
        {
            if (anim != null) { StopCoroutine(anim); anim = null; }
            // Coroutines run only in play mode on an active object; otherwise the pose is set at once.
            if (animate && Application.isPlaying && isActiveAndEnabled) anim = StartCoroutine(Raise(up ? 1f : 0f));
            else { lift = up ? 1f : 0f; Pose(); }
        }

        private IEnumerator Raise(float to)
        {
            float from = lift;
            for (float e = 0f; e < raiseTime; e += Time.deltaTime)
            {
                lift = Mathf.LerpUnclamped(from, to, Juice.EaseOutBack(e / raiseTime));
                Pose();
                yield return null;
            }
            lift = to;
            Pose();
            anim = null;
        }

        private void Pose()
        {
            // The rest position is read on the first pose, before anything has moved the leaf.
            if (leaf != null && !leafRead) { leafBase = leaf.localPosition; leafRead = true; }
            if (leaf != null) leaf.localPosition = leafBase + Vector3.up * (liftHeight * lift);
            float alpha = deck != null ? deck.color.a * Mathf.Lerp(1f, raisedAlpha, lift) : 1f;
            foreach (var p in planks) Juice.SetAlpha(p, alpha);
        }
    }
}
