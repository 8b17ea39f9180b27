using Solnorel.Features;
using Solnorel.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Solnorel.Player
{
    // Prototype: the classic board. Camera, night, theme, board, input, flow, sound and the
    // canvas with the journal and the play panels, wired to the controller.
    static class PrototypeScene
    {
        /// <summary>
        /// Program registers this scene's builder under this path.
        /// </summary>
        public const string Path = "Assets/Solnorel/Prototype/Scenes/Prototype.unity";
        static readonly Vector2 Top = new Vector2(.5f, 1f), Mid = new Vector2(.5f, .5f), Bottom = new Vector2(.5f, 0f),
            TopLeft = new Vector2(0f, 1f), TopRight = new Vector2(1f, 1f), Left = new Vector2(0f, .5f), Right = new Vector2(1f, .5f);
        /// <summary>
        /// The muted colour used for secondary labels.
        /// </summary>
        static readonly Color Dim = new Color(.6f, .55f, .48f);

        public static void Build()
        {
            var cam = SceneKit.MainCamera();
            // Orthographic at z -10, so the board's sprites are seen flat on.
            cam.orthographic = true;
            cam.transform.position = new Vector3(0f, 0f, -10f);
            cam.backgroundColor = new Color(.05f, .05f, .08f);
            // The board's part of the screen, between the panels.
            cam.rect = new Rect(380f / 1920f, 140f / 1080f, 1160f / 1920f, 760f / 1080f);
            // The rig lives on the camera and is handed to the board below.
            var rig = cam.gameObject.AddComponent<CameraRig>();
            SceneKit.Events();

            var game = new GameObject("Game").AddComponent<GameController>();
            game.campaign = Resources.Load<Campaign>("Campaigns/Classic");
            // The texts are a fresh default instance.
            game.texts = ScriptableObject.CreateInstance<GameTexts>();
            // Keys 1–9 choose a night, as in the editor; a locked one still refuses.
            game.unlockAll = true;
            // The theme is built while the asset scope is open; the board shares it through
            // game.theme.
            using (UnityEngine.StandIn.Player.Assets()) game.theme = PrototypeTheme.Build();

            var night = new GameObject("Night");
            var darkness = night.AddComponent<DarknessController>();
            darkness.controller = game;
            // The order values -20, 30 and 100 rank the backdrop, the night shade and the blackout
            // from back to front.
            Backdrop(night.transform, "Backdrop", new Color(.09f, .08f, .1f), -20);
            darkness.shade = Backdrop(night.transform, "Night Shade", new Color(0f, 0f, .05f, .85f), 30);
            darkness.shade.sharedMaterial = SceneKit.Shaded("Darkness");
            darkness.blackout = Backdrop(night.transform, "Blackout", Color.black, 100);
            var bats = SceneKit.Add<AmbientFlyers>(night.transform, "Bats");
            // Two frames: wings up and wings down.
            bats.frames = new[] { SceneKit.Blank("Bat Up", .6f, .3f), SceneKit.Blank("Bat Down", .6f, .3f) };
            bats.targetCamera = cam;
            // The sounds are made with no parent.
            var sfx = SceneKit.Sounds(null, game);

            var board = new GameObject("Board").AddComponent<BoardView>();
            board.controller = game;
            board.theme = game.theme;
            board.cameraRig = rig;
            board.sfx = sfx;
            // The win embers are a particle system on the board object.
            board.winEmbers = SceneKit.Add<ParticleSystem>(board.transform, "Win Embers");
            // Input and flow sit on the board object, with the same controller reference.
            var input = board.gameObject.AddComponent<BoardInput>();
            input.controller = game;
            input.board = board;
            input.worldCamera = cam;
            var flow = board.gameObject.AddComponent<NightFlow>();
            flow.controller = game;
            flow.darkness = darkness;
            // Escape leaves the prototype for the main menu.
            board.gameObject.AddComponent<Launcher.ReturnToMainMenu>();

            // The UI is built last, once the controller exists.
            Ui(game);
        }

        static SpriteRenderer Backdrop(Transform parent, string name, Color color, int order)
        {
            // A 16 by 9 blank sprite, tinted, and fitted to the camera by FitToCamera.
            var r = PrototypeTheme.Picture(parent, name, SceneKit.Blank("Backdrop", 16f, 9f), color, 1f, order);
            r.gameObject.AddComponent<FitToCamera>();
            return r;
        }

        static void Ui(GameController game)
        {
            var canvas = UiKit.OverlayCanvas("Prototype UI", 0).transform;
            var screens = canvas.gameObject.AddComponent<ScreenSwitch>();
            screens.controller = game;
            // The journal is created before the play box, so the play box is the later sibling and
            // draws over it when both are active.
            screens.journal = Journal(canvas, game).gameObject;
            var play = UiKit.Box("Play", canvas).Stretch();
            screens.play = play.gameObject;
            Header(play, game);
            Footer(play, game);
            Torch(play, game);
            Lamps(play, game);
            Memo(play, game);
            Actions(play, game);
            Switcher(play, game);
            // The click action is null because SoundToggleView can only be added after Press
            // returns the button; its Toggle is wired just below.
            var sound = Press(play, "Sound", "ЗВУК", TopRight, new Vector2(-30, -30), new Vector2(130, 56), null, out _);
            var toggle = sound.gameObject.AddComponent<SoundToggleView>();
            toggle.icon = Img(sound.transform, "Icon", UiKit.Gold, Left, new Vector2(8, 0), new Vector2(24, 24));
            toggle.on = SceneKit.Blank("Sound On");
            toggle.off = SceneKit.Blank("Sound Off");
            sound.onClick.AddListener(toggle.Toggle);
            // The result card is built last, so it draws above every other play panel.
            Result(play, game);
        }

        /// <summary>
        /// A TMP label on a new box that takes no raycasts, with cream text when no colour is
        /// given.
        /// </summary>
        static TMP_Text Label(Transform parent, string name, float size, Vector2 anchor, Vector2 pos, Vector2 box, Color? color = null, string text = "")
        {
            var t = UiKit.Box(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            t.rectTransform.Place(anchor, pos, box);
            t.text = text;
            t.fontSize = size;
            t.color = color ?? UiKit.Cream;
            t.raycastTarget = false;
            return t;
        }

        /// <summary>
        /// Images take no clicks unless raycast is set.
        /// </summary>
        static Image Img(Transform parent, string name, Color color, Vector2 anchor, Vector2 pos, Vector2 box, bool raycast = false)
        {
            var image = UiKit.Panel(name, parent, color, raycast);
            image.rectTransform.Place(anchor, pos, box);
            return image;
        }

        // A button with ButtonJuice and a TMP caption.
        static Button Press(Transform parent, string name, string caption, Vector2 anchor, Vector2 pos, Vector2 box, UnityAction click, out TMP_Text label)
        {
            // The background must take raycasts to act as the button's target. The caption box is
            // 12 smaller each way, so 520×84 becomes 508×72.
            var image = Img(parent, name, UiKit.Night, anchor, pos, box, true);
            var button = image.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            image.gameObject.AddComponent<ButtonJuice>();
            label = Label(image.transform, "Label", 28, Mid, Vector2.zero, box - new Vector2(12, 12), null, caption);
            // Buttons with no action are left unwired for the caller.
            if (click != null) button.onClick.AddListener(click);
            return button;
        }

        static Transform Stack(Transform parent, string name, Vector2 anchor, Vector2 pos, Vector2 step)
        {
            // A zero-size anchor box; StackLayout places its children step apart.
            var root = UiKit.Box(name, parent).Place(anchor, pos, Vector2.zero);
            root.gameObject.AddComponent<StackLayout>().step = step;
            return root;
        }

        static JournalView Journal(Transform canvas, GameController game)
        {
            var page = SceneKit.Fill(canvas, "Journal", UiKit.Paper, true);
            var view = page.gameObject.AddComponent<JournalView>();
            view.controller = game;
            var t = page.transform;
            view.kicker = Label(t, "Kicker", 24, TopLeft, new Vector2(120, -70), new Vector2(700, 40), UiKit.InkSoft);
            view.title = Label(t, "Title", 56, TopLeft, new Vector2(120, -120), new Vector2(760, 140), UiKit.Ink);
            view.tagline = Label(t, "Tagline", 28, TopLeft, new Vector2(120, -270), new Vector2(700, 120), UiKit.InkSoft);
            // The Play button's caption is kept in view.playLabel through the out parameter.
            Press(t, "Play", "", TopLeft, new Vector2(120, -420), new Vector2(520, 84), game.PlayContinue, out view.playLabel);
            view.rulesTitle = Label(t, "Rules Title", 32, TopLeft, new Vector2(120, -560), new Vector2(700, 50), UiKit.Ink);
            view.rulesBody = Label(t, "Rules", 24, TopLeft, new Vector2(120, -620), new Vector2(700, 380), UiKit.InkSoft);
            view.journalKicker = Label(t, "Journal Kicker", 24, TopRight, new Vector2(-120, -70), new Vector2(760, 40), UiKit.InkSoft);
            view.journalTitle = Label(t, "Journal Title", 40, TopRight, new Vector2(-120, -115), new Vector2(760, 60), UiKit.Ink);
            // Slots are 84 high with a step of -94, so each gap is 10.
            view.slotsRoot = Stack(t, "Nights", TopRight, new Vector2(-500, -200), new Vector2(0, -94));
            using (UnityEngine.StandIn.Player.Assets()) view.slotPrefab = Slot();
            return view;
        }

        static JournalSlotView Slot()
        {
            // With a null parent, the background image is the root of the slot prefab.
            var bg = Img(null, "Night Slot", UiKit.PaperDark, Top, Vector2.zero, new Vector2(760, 84), true);
            var slot = bg.gameObject.AddComponent<JournalSlotView>();
            slot.background = bg;
            slot.bgOpen = UiKit.Rounded;
            slot.bgLocked = SceneKit.Blank("Slot Locked");
            slot.button = bg.gameObject.AddComponent<Button>();
            slot.button.targetGraphic = bg;
            bg.gameObject.AddComponent<ButtonJuice>();
            slot.group = bg.gameObject.AddComponent<CanvasGroup>();
            var t = bg.transform;
            slot.number = Label(t, "Number", 40, Left, new Vector2(16, 0), new Vector2(70, 60), UiKit.Ink);
            slot.title = Label(t, "Title", 30, Left, new Vector2(100, 14), new Vector2(380, 40), UiKit.Ink);
            slot.district = Label(t, "District", 22, Left, new Vector2(100, -20), new Vector2(380, 30), UiKit.InkSoft);
            slot.status = Label(t, "Status", 20, Right, new Vector2(-16, 14), new Vector2(260, 30), UiKit.InkSoft);
            slot.starFull = SceneKit.Blank("Star Full");
            slot.starEmpty = SceneKit.Blank("Star Empty");
            // Three stars right-anchored at x -190, -156 and -122.
            for (int i = 0; i < 3; i++)
                slot.stars[i] = Img(t, $"Star {i + 1}", UiKit.Gold, Right, new Vector2(-190 + i * 34, -20), new Vector2(28, 28));
            // The lock sits at the status label's x, one line lower.
            slot.lockIcon = Img(t, "Lock", UiKit.InkSoft, Right, new Vector2(-16, -20), new Vector2(28, 28)).gameObject;
            return slot;
        }

        static void Header(Transform play, GameController game)
        {
            var view = play.gameObject.AddComponent<HeaderView>();
            view.controller = game;
            view.kicker = Label(play, "Night Kicker", 22, Top, new Vector2(0, -24), new Vector2(1100, 34), Dim);
            view.title = Label(play, "Night Title", 44, Top, new Vector2(0, -62), new Vector2(1100, 60));
            view.blurb = Label(play, "Blurb", 22, Top, new Vector2(0, -126), new Vector2(1100, 50), Dim);
            view.boardCaption = Label(play, "Board Caption", 20, Bottom, new Vector2(0, 112), new Vector2(1100, 28), Dim);
        }

        static void Footer(Transform play, GameController game)
        {
            var view = play.gameObject.AddComponent<FooterView>();
            view.controller = game;
            // Three footer columns at x -300, 0 and 300, above the tip line.
            view.lamps = Label(play, "Footer Lamps", 24, Bottom, new Vector2(-300, 60), new Vector2(280, 36));
            view.optimum = Label(play, "Footer Optimum", 24, Bottom, new Vector2(0, 60), new Vector2(280, 36));
            view.slack = Label(play, "Footer Slack", 24, Bottom, new Vector2(300, 60), new Vector2(280, 36));
            view.tip = Label(play, "Tip", 20, Bottom, new Vector2(0, 18), new Vector2(1400, 30), Dim);
        }

        static void Torch(Transform play, GameController game)
        {
            // The torch panel takes raycasts, so clicks on it don't fall through.
            var panel = Img(play, "Torch Panel", UiKit.Night, TopLeft, new Vector2(110, -180), new Vector2(250, 330), true).transform;
            var view = panel.gameObject.AddComponent<TorchPanelView>();
            view.controller = game;
            view.kicker = Label(panel, "Kicker", 18, Top, new Vector2(0, -14), new Vector2(230, 30), Dim);
            view.glow = Img(panel, "Glow", new Color(1f, .78f, .45f, .25f), Top, new Vector2(0, -60), new Vector2(150, 150)).rectTransform;
            var glass = Img(panel, "Glass", new Color(1f, 1f, 1f, .1f), Top, new Vector2(0, -70), new Vector2(70, 130)).transform;
            // The oil is a vertical fill with origin 0, the bottom, so a lower fill amount drains
            // it downward.
            view.oil = Img(glass, "Oil", UiKit.Gain, Mid, Vector2.zero, new Vector2(70, 130));
            view.oil.type = Image.Type.Filled;
            view.oil.fillMethod = Image.FillMethod.Vertical;
            view.oil.fillOrigin = 0;
            view.flameIcon = Img(panel, "Flame", UiKit.Gold, Top, new Vector2(0, -40), new Vector2(36, 50)).rectTransform;
            view.flame = Label(panel, "Flame Value", 56, Bottom, new Vector2(-30, 60), new Vector2(110, 70));
            view.torch = Label(panel, "Torch Value", 28, Bottom, new Vector2(60, 60), new Vector2(90, 40), Dim);
            // The label takes whatever dyingColor the view holds when it is built.
            view.dyingText = Label(panel, "Dying", 18, Bottom, new Vector2(0, 18), new Vector2(230, 28), view.dyingColor);
            view.dyingLabel = view.dyingText.gameObject;
            // The dying notice starts hidden.
            view.dyingLabel.SetActive(false);
        }

        static void Lamps(Transform play, GameController game)
        {
            var panel = Img(play, "Lamps Panel", UiKit.Night, TopLeft, new Vector2(110, -530), new Vector2(250, 300), true).transform;
            var view = panel.gameObject.AddComponent<LampsPanelView>();
            view.controller = game;
            view.kicker = Label(panel, "Kicker", 18, Top, new Vector2(0, -14), new Vector2(230, 30), Dim);
            view.count = Label(panel, "Count", 44, Top, new Vector2(0, -50), new Vector2(230, 56));
            view.dotsRoot = Stack(panel, "Dots", TopLeft, new Vector2(20, -120), new Vector2(26, 0));
            // Dots are 16 wide with a step of 26, so each gap is 10.
            using (UnityEngine.StandIn.Player.Assets()) view.dotPrefab = Img(null, "Lamp Dot", UiKit.Gold, TopLeft, Vector2.zero, new Vector2(16, 16));
            view.dotOn = SceneKit.Blank("Lamp Dot On");
            view.dotOff = SceneKit.Blank("Lamp Dot Off");
            string[] names = { "Moves", "Optimum", "Spent" };
            var texts = new TMP_Text[6];
            // Rows are 42 apart; for i = 2 the label sits at y -244 and the value at -240. The
            // array interleaves label and value, in the order unpacked below.
            for (int i = 0; i < 3; i++)
            {
                texts[i * 2] = Label(panel, names[i] + " Label", 18, TopLeft, new Vector2(20, -160 - i * 42), new Vector2(140, 30), Dim);
                texts[i * 2 + 1] = Label(panel, names[i] + " Value", 26, TopRight, new Vector2(-20, -156 - i * 42), new Vector2(70, 36));
            }
            (view.movesLabel, view.movesValue, view.optimumLabel, view.optimumValue, view.spentLabel, view.spentValue) =
                (texts[0], texts[1], texts[2], texts[3], texts[4], texts[5]);
        }

        static void Memo(Transform play, GameController game)
        {
            var panel = Img(play, "Memo Panel", UiKit.Night, TopRight, new Vector2(-30, -110), new Vector2(340, 330), true).transform;
            var view = panel.gameObject.AddComponent<MemoView>();
            view.controller = game;
            view.kicker = Label(panel, "Kicker", 18, Top, new Vector2(0, -14), new Vector2(320, 30), Dim);
            // Rows are 48 high and step -52 apart.
            var rows = Stack(panel, "Rows", Top, new Vector2(0, -56), new Vector2(0, -52));
            // Each row is created at zero; the stack positions it.
            TMP_Text Row(string name) => Label(rows, name, 20, Top, Vector2.zero, new Vector2(310, 48));
            view.puddleText = Row("Puddle");
            view.ventText = Row("Vent");
            view.grandText = Row("Grand Lamp");
            view.bridgeText = Row("Bridge");
            (view.puddleRow, view.ventRow, view.grandRow, view.bridgeRow) =
                (view.puddleText.gameObject, view.ventText.gameObject, view.grandText.gameObject, view.bridgeText.gameObject);
            view.footer = Label(panel, "Footer", 18, Bottom, new Vector2(0, 44), new Vector2(320, 28), Dim);
            view.hints = Label(panel, "Hints", 18, Bottom, new Vector2(0, 14), new Vector2(320, 28), Dim);
        }

        static void Actions(Transform play, GameController game)
        {
            var panel = UiKit.Box("Actions", play).Place(TopRight, new Vector2(-30, -470), new Vector2(340, 390));
            var view = panel.gameObject.AddComponent<ActionsView>();
            view.controller = game;
            // Buttons are 84 high and 96 apart, with 12-unit gaps; At(3) is y -288.
            Vector2 At(int i) => new Vector2(0, -i * 96);
            var size = new Vector2(340, 84);
            view.hint = Press(panel, "Hint", "", Top, At(0), size, game.ShowHint, out view.hintLabel);
            view.hintCost = Label(view.hint.transform, "Cost", 18, Bottom, new Vector2(0, 4), new Vector2(320, 24), Dim);
            view.undo = Press(panel, "Undo", "", Top, At(1), size, game.Undo, out view.undoLabel);
            view.undoCount = Label(view.undo.transform, "Count", 20, Right, new Vector2(-14, 0), new Vector2(40, 30), Dim);
            view.restart = Press(panel, "Restart", "", Top, At(2), size, game.Restart, out view.restartLabel);
            view.journal = Press(panel, "To Journal", "", Top, At(3), size, game.ShowJournal, out view.journalLabel);
        }

        static void Switcher(Transform play, GameController game)
        {
            var view = play.gameObject.AddComponent<NightSwitcherView>();
            view.controller = game;
            view.tabsRoot = Stack(play, "Night Tabs", TopLeft, new Vector2(24, -180), new Vector2(0, -66));
            using (UnityEngine.StandIn.Player.Assets())
            {
                // The tab prefab is built inside the asset scope, with the same button and juice
                // setup as a journal slot.
                var bg = Img(null, "Night Tab", UiKit.Night, TopLeft, Vector2.zero, new Vector2(56, 56), true);
                var tab = bg.gameObject.AddComponent<NightTabView>();
                tab.background = bg;
                tab.button = bg.gameObject.AddComponent<Button>();
                tab.button.targetGraphic = bg;
                bg.gameObject.AddComponent<ButtonJuice>();
                tab.dot = Img(bg.transform, "Dot", Color.white, Bottom, new Vector2(0, 4), new Vector2(8, 8));
                tab.number = Label(bg.transform, "Number", 26, Mid, new Vector2(0, 4), new Vector2(50, 40));
                (tab.bgNormal, tab.bgActive, tab.bgLocked) = (UiKit.Rounded, SceneKit.Blank("Tab Active"), SceneKit.Blank("Tab Locked"));
                view.tabPrefab = tab;
            }
        }

        // The result card: over the whole play screen, hidden by its CanvasGroup's alpha.
        static void Result(Transform play, GameController game)
        {
            var shade = SceneKit.Fill(play, "Result", new Color(0f, 0f, 0f, .55f), true);
            var view = shade.gameObject.AddComponent<ResultView>();
            view.controller = game;
            view.group = shade.gameObject.AddComponent<CanvasGroup>();
            // A zero alpha hides the card, and turning off raycasts and interaction keeps the
            // invisible shade from blocking the panels beneath.
            view.group.alpha = 0f;
            view.group.blocksRaycasts = view.group.interactable = false;
            var card = Img(shade.transform, "Card", UiKit.Paper, Mid, Vector2.zero, new Vector2(760, 660), true).rectTransform;
            view.card = card;
            view.kicker = Label(card, "Kicker", 22, Top, new Vector2(0, -30), new Vector2(700, 34));
            view.title = Label(card, "Title", 44, Top, new Vector2(0, -70), new Vector2(700, 60), UiKit.Ink);
            view.body = Label(card, "Body", 22, Top, new Vector2(0, -140), new Vector2(680, 110), UiKit.InkSoft);
            view.starsRow = UiKit.Box("Stars", card).Place(Top, new Vector2(0, -262), new Vector2(160, 44)).gameObject;
            view.starFull = SceneKit.Blank("Star Full");
            view.starEmpty = SceneKit.Blank("Star Empty");
            for (int i = 0; i < 3; i++)
                view.stars[i] = Img(view.starsRow.transform, $"Star {i + 1}", UiKit.Gold, Mid, new Vector2(-56 + i * 56, 0), new Vector2(44, 44));
            var stats = new TMP_Text[8];
            // Four stat columns at x -270, -90, 90 and 270, with labels at y -320 and values 36
            // lower.
            for (int i = 0; i < 4; i++)
            {
                stats[i * 2] = Label(card, $"Stat {i + 1} Label", 18, Top, new Vector2(-270 + i * 180, -320), new Vector2(170, 28), UiKit.InkSoft);
                stats[i * 2 + 1] = Label(card, $"Stat {i + 1} Value", 36, Top, new Vector2(-270 + i * 180, -356), new Vector2(170, 46), UiKit.Ink);
            }
            (view.stat1Label, view.stat1Value, view.stat2Label, view.stat2Value) = (stats[0], stats[1], stats[2], stats[3]);
            (view.stat3Label, view.stat3Value, view.stat4Label, view.stat4Value) = (stats[4], stats[5], stats[6], stats[7]);
            var size = new Vector2(330, 70);
            // A 2×2 grid: Next and Retry at y 120, Undo and Journal at 35; at x ±175 the 330-wide
            // buttons leave a 20-unit gap.
            view.next = Press(card, "Next", "", Bottom, new Vector2(-175, 120), size, game.PlayNext, out view.nextLabel);
            view.retry = Press(card, "Retry", "", Bottom, new Vector2(175, 120), size, game.Restart, out view.retryLabel);
            view.undo = Press(card, "Undo Step", "", Bottom, new Vector2(-175, 35), size, game.Undo, out view.undoLabel);
            view.journal = Press(card, "Journal", "", Bottom, new Vector2(175, 35), size, game.ShowJournal, out view.journalLabel);
        }
    }

    // Stands in for the layout group a scene puts under a list: lays the active children out a step apart.
    sealed class StackLayout : MonoBehaviour
    {
        /// <summary>
        /// The offset between consecutive active children.
        /// </summary>
        public Vector2 step;

        /// <summary>
        /// This runs every LateUpdate and skips inactive children without leaving a gap; with step
        /// (0, -94) and the second child hidden, the third moves to -94. Every child must be a
        /// RectTransform, or the cast throws.
        /// </summary>
        void LateUpdate()
        {
            int i = 0;
            foreach (Transform child in transform)
                if (child.gameObject.activeSelf) ((RectTransform)child).anchoredPosition = step * i++;
        }
    }
}
