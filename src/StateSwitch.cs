using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Solnorel
{
    /// <summary>
    /// Переключатель именованных состояний на сцене. Игра задаёт состояние по имени, а компонент включает
    /// объекты этого состояния, выключает объекты остальных, вызывает onEnter и, если есть, шлёт
    /// Trigger с тем же именем в Animator. Контроллер ничего не знает о спрайтах и анимациях.
    /// </summary>
    public class StateSwitch : MonoBehaviour
    {
        [Serializable]
        public class StateEntry
        {
            public string state;
            public GameObject[] show = Array.Empty<GameObject>();
            public UnityEvent onEnter = new UnityEvent();
        }

        public List<StateEntry> states = new List<StateEntry>();
        [Tooltip("Необязательно: Animator получит Trigger с именем состояния (если такой параметр есть).")]
        public Animator animator;
        [Tooltip("Состояние, которое включится при старте, если игра ещё ничего не задала.")]
        public string initialState;

        /// <summary>Текущее состояние.</summary>
        public string Current { get; private set; }

        void Awake()
        {
            // Skipped if SetState already ran before Awake, so an earlier choice by the game is
            // not overwritten.
            if (string.IsNullOrEmpty(Current) && !string.IsNullOrEmpty(initialState))
                SetState(initialState, true);
        }

        /// <summary>Задать состояние; повтор текущего ничего не делает.</summary>
        public void SetState(string state) => SetState(state, false);

        /// <summary>Применить состояние. Без force повтор текущего состояния ничего не делает,
        /// чтобы не перезапускать onEnter и анимацию.</summary>
        public void SetState(string state, bool force)
        {
            // The string comparison is exact and case-sensitive, so an unknown name still hides
            // every state's objects.
            if (!force && state == Current) return;
            Current = state;
            StateEntry match = null;
            foreach (var e in states)
            {
                if (e == null) continue;
                // Every state's objects are hidden first, so an object listed in several states
                // ends up shown when it belongs to the matching one.
                if (e.show != null) foreach (var g in e.show) if (g != null) g.SetActive(false);
                // With duplicate names the last matching entry wins.
                if (e.state == state) match = e;
            }
            if (match != null)
            {
                if (match.show != null) foreach (var g in match.show) if (g != null) g.SetActive(true);
                // onEnter runs only after the objects are shown, so handlers see the new state's
                // objects active.
                match.onEnter?.Invoke();
            }
            // Animator — тот же контракт: Trigger с именем состояния, если такой параметр есть в контроллере.
            if (animator != null && animator.isActiveAndEnabled && animator.runtimeAnimatorController != null)
                foreach (var p in animator.parameters)
                    if (p.type == AnimatorControllerParameterType.Trigger && p.name == state)
                    {
                        animator.SetTrigger(state);
                        break;
                    }
        }

        /// <summary>Найти переключатель на root или в его детях (включая неактивные) и задать ему состояние.</summary>
        public static void Apply(GameObject root, string state)
        {
            if (root == null) return;
            // The search includes inactive children, so a hidden object can still be switched.
            var sw = root.GetComponentInChildren<StateSwitch>(true);   // универсальный переключатель
            if (sw != null) sw.SetState(state);
        }
    }
}
