/*
 * Runs the title menu. On start it applies audio settings, puts looping non-music sources on the
 * SFX channel, sets button availability and wrap-around navigation, and slides in. Each way out
 * goes through Leave or LoadLevel: they set busy and slide the menu out. Settings, level selection
 * and loading then take over. Returning from settings or level selection slides the menu back in,
 * clears busy and selects the button that was used. The settingsActive flag and MenuScenes.Loading
 * also block new actions while another screen or a scene load is active.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Solnorel.Features;
namespace Solnorel.Launcher
{
public sealed class MainMenuView : MonoBehaviour
{
    public Button continueButton, newGameButton, levelMapButton, settingsButton, quitButton;
    public Text statusText;
    public AudioSource clickAudio;
    public AudioClip clickClip;
    public LevelSelectionView levelSelectionPrefab;
    private LevelSelectionView levelSelection;
    private MenuScenes.SceneLoad pendingLoad;

    private void Awake()
    {
        NaturalAudioProfile profile = NaturalAudioProfile.Current;
        clickClip = profile ? profile.click : null;
        // Looping child sources are either set up as rain from the audio profile or stopped and
        // emptied when no profile exists.
        foreach (AudioSource s in GetComponentsInChildren<AudioSource>(true))
            if (s.loop)
            {
                if (profile) profile.ConfigureRain(s, true);
                else { s.Stop(); s.clip = null; }
            }
    }
    private MenuSlideMotion motion;
    private bool busy;
    public bool IsTransitioning => busy || motion && motion.IsAnimating;

    private void Start()
    {
        GameSettings.ApplyAudio();
        // Every looping source except the music player follows the SFX channel.
        AudioSource[] all = FindObjectsByType<AudioSource>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        foreach (AudioSource s in all)
            if (s.loop && !s.GetComponent<MusicPlayer>())
                ChannelVolume.Attach(s, AudioChannel.Sfx);
        EnableSettings();
        EnableLevelSelection();
        RefreshContinue();
        // Runs after the enable and continue steps because it only links buttons that are already
        // interactable.
        ConfigureNavigation();
        AddTooltips();
        motion = MenuSlideMotion.For(gameObject, true);
        busy = true;
        motion.Show(() =>
        {
            busy = false;
            // Continue is preferred when it can be used; otherwise focus falls back to New Game.
            Select(continueButton && continueButton.interactable ? continueButton : newGameButton);
        });
    }

    private void Update()
    {
        // Escape only closes the settings panel; it does nothing while the menu itself is showing.
        if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame
            && SettingsPanel.IsOpen) SettingsPanel.CloseAll();
    }

    private void EnableSettings()
    {
        if (!settingsButton) return;
        settingsButton.interactable = true;
        CanvasGroup group = settingsButton.GetComponent<CanvasGroup>();
        if (group) group.alpha = 1f;
        // Listeners set elsewhere are dropped so the only click handler is OpenSettings; the same
        // is done for the level map button.
        settingsButton.onClick.RemoveAllListeners();
        settingsButton.onClick.AddListener(OpenSettings);
    }

    private void EnableLevelSelection()
    {
        if (!levelMapButton) return;
        // Uses Unity's object-to-bool conversion: the button is usable only when a prefab is
        // assigned.
        levelMapButton.interactable = levelSelectionPrefab;
        CanvasGroup group = levelMapButton.GetComponent<CanvasGroup>();
        if (group) group.alpha = 1f;
        levelMapButton.onClick.RemoveAllListeners();
        levelMapButton.onClick.AddListener(OpenLevelSelection);
    }

    /// <summary>
    /// Recomputed on every read, so Continue, its tooltip and its availability always reflect
    /// current progress.
    /// </summary>
    private ContinueTarget ContinueDestination =>
        CampaignContinuation.Resolve(levelSelectionPrefab ? levelSelectionPrefab.campaign : null,
            levelSelectionPrefab ? levelSelectionPrefab.levelScenes : null);

    private void RefreshContinue()
    {
        if (!continueButton) return;
        continueButton.interactable = ContinueDestination.available;
        CanvasGroup group = continueButton.GetComponent<CanvasGroup>();
        // An unavailable Continue is dimmed to 46% opacity rather than hidden.
        if (group) group.alpha = continueButton.interactable ? 1f : 0.46f;
    }

    private void ConfigureNavigation()
    {
        Button[] buttons = new[] { continueButton, newGameButton, levelMapButton, settingsButton, quitButton }
            .Where(b => b && b.interactable).ToArray();
        // Links wrap around. With four buttons, Up from index 0 goes to (0+3)%4 = 3, and Down from
        // index 3 goes to 0. With no buttons the loop does not run, so there is no modulo by zero.
        for (int i = 0; i < buttons.Length; i++)
            if (buttons[i])
                buttons[i].navigation = new Navigation
                {
                    mode = Navigation.Mode.Explicit,
                    selectOnUp = buttons[(i + buttons.Length - 1) % buttons.Length],
                    selectOnDown = buttons[(i + 1) % buttons.Length],
                };
    }

    private void AddTooltips()
    {
        // The texts are lambdas, so they are evaluated at hover time and follow state changes.
        HoverTooltip.Attach(continueButton ? continueButton.gameObject : null, () => ContinueDestination.description);
        HoverTooltip.Attach(newGameButton ? newGameButton.gameObject : null,
            () => TutorialFlow.Completed ? "Начать с первой ночи" : "Начать с обучения: две короткие ночи");
        HoverTooltip.Attach(settingsButton ? settingsButton.gameObject : null, () => "Громкость, музыка и режим экрана");
        HoverTooltip.Attach(quitButton ? quitButton.gameObject : null, () => "Выйти из игры");
    }

    private bool settingsActive;
    /// <summary>
    /// Requires motion, which is only set in Start, so actions that arrive before Start are
    /// ignored.
    /// </summary>
    private bool CanLeave => motion && !IsTransitioning && !settingsActive && !MenuScenes.Loading;
    private void Leave(Action action)
    {
        if (!CanLeave) return;
        // Stays true until a later slide-in callback clears it.
        busy = true;
        Click();
        motion.Hide(action);
    }

    public void OpenSettings()
    {
        Leave(() =>
        {
            settingsActive = true;
            // It subscribes before opening so that a close cannot be missed.
            SettingsPanel.Closed += SettingsClosed;
            SettingsPanel.Open(statusText ? statusText.font : null);
        });
    }

    private void SettingsClosed()
    {
        SettingsPanel.Closed -= SettingsClosed;
        settingsActive = false;
        // If the menu has been destroyed or disabled meanwhile, it is not animated back in.
        if (!this || !isActiveAndEnabled) return;
        motion.Show(() => { busy = false; Select(settingsButton); });
    }

    public void Continue()
    {
        ContinueTarget next = ContinueDestination;
        if (!next.available) return;
        if (next.chooseLevel)
        {
            OpenLevelSelection();
            return;
        }
        LoadLevel(next.scene);
    }

    public void NewGame() => LoadLevel(TutorialFlow.NewGameScene);

    public void LoadLevel(string path)
    {
        if (!CanLeave) return;
        // The new scene loads while the menu is still sliding away; the hide
        // animation merely delays activation.
        pendingLoad = MenuScenes.Preload(path);
        // A failed preload only shows a message; busy is not set, so the menu remains usable.
        if (pendingLoad == null)
        {
            if (statusText) statusText.text = "Не удалось открыть уровень.";
            return;
        }
        busy = true;
        Click();
        motion.Hide(() =>
        {
            if (!pendingLoad.Ready) MenuLoadingIndicator.Show(statusText ? statusText.font : null);
            pendingLoad.Activate();
        });
    }

    public void OpenLevelSelection()
    {
        Leave(() =>
        {
            // If the prefab is gone by the time the slide-out ends, the menu slides back in
            // instead.
            if (!levelSelectionPrefab) { motion.Show(() => busy = false); return; }
            levelSelection = Instantiate(levelSelectionPrefab);
            levelSelection.Open(() =>
            {
                levelSelection = null;
                // Continue state and navigation are rebuilt before the slide-in so they match the
                // current continue target.
                RefreshContinue();
                ConfigureNavigation();
                motion.Show(() => { busy = false; Select(levelMapButton); });
            });
        });
    }

    private void Click() => NaturalUiAudio.Play(clickClip, 0.6f);

    private static void Select(Button button)
    {
        if (UnityEngine.EventSystems.EventSystem.current && button)
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(button.gameObject);
    }

    public void Quit()
    {
        Leave(() => Application.Quit());
    }

    private void OnDestroy()
    {
        // The static event would otherwise keep calling into this destroyed menu.
        SettingsPanel.Closed -= SettingsClosed;
        pendingLoad?.Activate();
    }
}
}
