/*
 * Drives the level-picking menu: it is opened with a close callback, marks each level as locked,
 * available or finished from campaign progress, and links the usable buttons for arrow-key
 * navigation by their on-screen positions. Choosing the tutorial or a level starts preloading its
 * scene, slides the menu away and then activates the scene. Closing slides the menu away, destroys
 * it and runs the callback once. The busy flag is set when an animation starts and cleared in its
 * completion callback, and IsTransitioning uses it to reject input while a slide or load is in
 * progress.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Solnorel.Features;
namespace Solnorel.Launcher
{
public sealed class LevelSelectionView : MonoBehaviour
{
    public Button[] levelButtons = Array.Empty<Button>();
    public Text[] levelStatus = Array.Empty<Text>();
    public string[] levelScenes = Array.Empty<string>();
    public Campaign campaign;
    public Button tutorialButton, backButton;
    public Text tutorialStatus, hint;
    private MenuSlideMotion motion;
    private MenuScenes.SceneLoad pendingLoad;
    private Action closed;
    private bool busy;

    /// <summary>
    /// Parsed as busy || (motion &amp;&amp; motion.IsAnimating), using Unity's object-to-bool check
    /// on motion.
    /// </summary>
    public bool IsTransitioning => busy || motion && motion.IsAnimating;

    private void Awake()
    {
        motion = MenuSlideMotion.For(gameObject, false);
        tutorialButton.onClick.AddListener(PlayTutorial);
        backButton.onClick.AddListener(Close);
        for (int i = 0; i < levelButtons.Length; i++)
        {
            // Each lambda must capture its own copy: the loop variable is shared, so without this
            // every button would call PlayLevel(levelButtons.Length).
            int index = i;
            levelButtons[i].onClick.AddListener(() => PlayLevel(index));
        }
    }

    public void Open(Action onClosed)
    {
        closed = onClosed;
        // Layout runs before Refresh so the transform positions that Neighbour compares are
        // current.
        Canvas.ForceUpdateCanvases();
        Refresh();
        busy = true;
        // Input stays blocked until the slide-in finishes, then focus moves to the next unfinished
        // level.
        motion.Show(() => { busy = false; Focus(FirstAvailable()); });
    }

    /// <summary>
    /// Returns the first playable level with no recorded progress. It falls back to the tutorial
    /// when none qualifies, which is always the case before the tutorial is complete, because
    /// CanPlay requires it.
    /// </summary>
    private Button FirstAvailable()
    {
        for (int i = 0; i < levelButtons.Length; i++)
            if (CanPlay(i) && ProgressStore.Get(campaign.Get(i)) == null)
                return levelButtons[i];
        return tutorialButton;
    }

    public bool CanPlay(int index) => TutorialFlow.Completed && index >= 0 && index < levelButtons.Length
        && index < levelScenes.Length && !string.IsNullOrEmpty(levelScenes[index])
        && ProgressStore.CanPlay(campaign, index);

    public void Refresh()
    {
        tutorialButton.interactable = true;
        if (tutorialStatus)
            tutorialStatus.text = TutorialFlow.Completed ? "Пройдено · повторить" : "Начните здесь";
        int completed = 0;
        for (int i = 0; i < levelButtons.Length; i++)
        {
            // Uses Unity's null check on campaign, so a missing campaign counts every level as not
            // done.
            bool done = campaign && ProgressStore.Get(campaign.Get(i)) != null;
            bool available = CanPlay(i);
            if (done) completed++;
            levelButtons[i].interactable = available;
            if (i < levelStatus.Length && levelStatus[i])
                levelStatus[i].text = available ? done ? "Пройден" : "Доступен" : "Закрыт";
        }
        if (hint)
            hint.text = !TutorialFlow.Completed ? "Пройдите обучение,\nчтобы открыть уровень 1."
                : completed == levelButtons.Length ? "Все ночи спасены.\nВыберите любую,\nчтобы сыграть снова."
                : $"Пройдено: {completed} / {levelButtons.Length}\nСледующая ночь —\nпосле победы.";
        // Only interactable buttons get links, so arrow keys skip locked levels.
        Button[] buttons = new[] { tutorialButton, backButton }.Concat(levelButtons)
            .Where(b => b && b.interactable).ToArray();
        foreach (Button b in buttons)
            b.navigation = new Navigation { mode = Navigation.Mode.Explicit,
                selectOnLeft = Neighbour(b, buttons, Vector2.left),
                selectOnRight = Neighbour(b, buttons, Vector2.right),
                selectOnUp = Neighbour(b, buttons, Vector2.up),
                selectOnDown = Neighbour(b, buttons, Vector2.down) };
    }

    /// <summary>
    /// Picks the nearest button ahead of origin along direction. The score is the squared distance
    /// divided by the forward distance, so off-axis candidates score worse. Going up, an offset of
    /// (0,100) scores 100 and (50,100) scores 125. Candidates one unit or less ahead are ignored.
    /// Null means there is no link that way.
    /// </summary>
    private static Button Neighbour(Button origin, Button[] buttons, Vector2 direction)
    {
        Button best = null;
        float bestScore = float.PositiveInfinity;
        foreach (Button candidate in buttons)
        {
            if (candidate == origin) continue;
            Vector2 offset = candidate.transform.position - origin.transform.position;
            float along = Vector2.Dot(offset, direction);
            if (along <= 1f) continue;
            float score = offset.sqrMagnitude / along;
            if (score < bestScore) { bestScore = score; best = candidate; }
        }
        return best;
    }

    public void PlayTutorial() => Load(TutorialFlow.Scenes[0]);
    public void PlayLevel(int index) { if (CanPlay(index)) Load(levelScenes[index]); }

    private void Load(string path)
    {
        if (IsTransitioning || MenuScenes.Loading) return;
        // Prepare the scene while the menu is sliding down.
        pendingLoad = MenuScenes.Preload(path);
        // A failed preload leaves busy unset, so the menu stays usable.
        if (pendingLoad == null)
        {
            if (hint) hint.text = "Не удалось открыть уровень. Попробуйте снова.";
            return;
        }
        busy = true;
        NaturalUiAudio.Click();
        motion.Hide(() =>
        {
            // The spinner appears only if the scene is still loading when the slide-out ends.
            if (!pendingLoad.Ready) MenuLoadingIndicator.Show(hint ? hint.font : null);
            pendingLoad.Activate();
        });
    }

    public void Close()
    {
        if (IsTransitioning || MenuScenes.Loading) return;
        busy = true;
        NaturalUiAudio.Click();
        // The callback is cleared before it is invoked, so it runs at most once.
        motion.Hide(() => { Action a = closed; closed = null; Destroy(gameObject); a?.Invoke(); });
    }

    private void Update()
    {
        if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame)
            Close();
    }

    private static void Focus(Button button)
    {
        if (button && UnityEngine.EventSystems.EventSystem.current)
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(button.gameObject);
    }

    /// <summary>
    /// A load still pending when the menu is destroyed is activated anyway.
    /// </summary>
    private void OnDestroy() { pendingLoad?.Activate(); }
}
}
