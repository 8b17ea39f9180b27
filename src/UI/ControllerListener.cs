/*
 * Base for UI components that redraw only when a GameController raises one of its change events.
 * OnEnable finds a controller if none is assigned, subscribes Refresh to six events once, and
 * calls Refresh at once so the view is right from the start. OnDisable removes the same handlers.
 * Refresh forwards to the subclass's OnRefresh only while a controller is set, and Texts falls
 * back to a shared empty GameTexts when the controller has none.
 */
using UnityEngine;
using TMPro;

namespace Solnorel.UI
{
    /// <summary>
    /// Подписка на <see cref="GameController"/> и перерисовка по её событиям,
    /// а не опросом в Update. Когда ничего не меняется — вёрстка не трогается.
    /// </summary>
    public abstract class ControllerListener : MonoBehaviour
    {
        [Tooltip("Пусто — найдётся автоматически.")]
        public GameController controller;

        /// <summary>
        /// Guards against adding the handlers twice; OnDisable clears it so the next enable
        /// subscribes again.
        /// </summary>
        bool subscribed;
        /// <summary>
        /// Static, so one instance is shared by every listener subclass; it is created on first
        /// need and then reused.
        /// </summary>
        static GameTexts fallback;

        protected abstract void OnRefresh();

        protected GameTexts Texts
        {
            get
            {
                if (controller != null && controller.texts != null) return controller.texts;
                if (fallback == null) fallback = ScriptableObject.CreateInstance<GameTexts>();
                return fallback;
            }
        }

        protected virtual void OnEnable()
        {
            // The search only runs while the field is empty; if no controller exists, the
            // component stays unsubscribed and never refreshes until it is enabled again.
            if (controller == null) controller = FindFirstObjectByType<GameController>();
            if (controller == null) return;
            if (!subscribed)
            {
                controller.LevelLoaded += Refresh;
                controller.StateChanged += Refresh;
                controller.ProgressChanged += Refresh;
                controller.ScreenChanged += Refresh;
                controller.ResultChanged += Refresh;
                controller.HintChanged += Refresh;
                subscribed = true;
            }
            // Draws the current state right away, because the events only report later changes.
            Refresh();
        }

        protected virtual void OnDisable()
        {
            if (controller == null || !subscribed) return;
            controller.LevelLoaded -= Refresh;
            controller.StateChanged -= Refresh;
            controller.ProgressChanged -= Refresh;
            controller.ScreenChanged -= Refresh;
            controller.ResultChanged -= Refresh;
            controller.HintChanged -= Refresh;
            subscribed = false;
        }

        void Refresh()
        {
            if (controller == null) return;
            OnRefresh();
        }

        /// <summary>Идёт игра, а не экран журнала.</summary>
        protected bool InPlay =>
            controller != null && controller.Screen == GameScreen.Play &&
            controller.Level != null && controller.State != null;

        protected static void SetText(TMP_Text t, string value)
        {
            // A null value becomes an empty string, so the field is cleared rather than left
            // showing old text.
            if (t != null) t.text = value ?? string.Empty;
        }

        protected static void SetActive(GameObject go, bool on)
        {
            // Checks activeSelf first, so an object already in the requested state is not touched.
            if (go != null && go.activeSelf != on) go.SetActive(on);
        }

        protected static string F(string template, params object[] kv) => GameTexts.Format(template, kv);
    }
}
