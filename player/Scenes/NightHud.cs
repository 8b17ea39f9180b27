/*
 * Builds the ArtistHud overlay canvas of a perspective night under the level root and fills the
 * hud's fields. Three local functions do the repeated work. Action makes a button carrying a
 * HudCommand, with an optional counter badge and a click sound. Layer makes a full-size image that
 * takes no clicks. Sheet makes a dim full-screen layer with a centred, bordered paper panel.
 * Because Sheet returns the paper, hud.resultPanel and hud.pausePanel take its parent, the dim
 * layer, so showing a panel also shows its dimming. Sprites come from SceneKit.Blank at a fixed 4
 * by 5 size.
 */
using Solnorel.Features;
using Solnorel.PerspectiveLevels;
using Solnorel.PerspectiveLevels.ArtistUI;
using UnityEngine;
using UnityEngine.UI;

namespace Solnorel.Player
{
    // The ArtistHud canvas of a perspective night, under the level root: portrait and bubble zone top left, actions,
    // title and lamps top right, lantern and fire bottom left (clear of the board), result and pause panels.
    static class NightHud
    {
        static readonly Vector2 TopLeft = new Vector2(0f, 1f), TopRight = new Vector2(1f, 1f), Top = new Vector2(.5f, 1f), Centre = new Vector2(.5f, .5f), Bottom = new Vector2(.5f, 0f);

        public static ArtistHud Build(Transform levelRoot, GameController controller, PerspectivePresentation presentation, Sfx sfx)
        {
            var canvas = UiKit.OverlayCanvas("Artist HUD", 10);
            // Passing false keeps the canvas's local values when it moves under the level root.
            canvas.transform.SetParent(levelRoot, false);
            var hud = canvas.gameObject.AddComponent<ArtistHud>();
            hud.controller = controller;
            hud.presentation = presentation;
            var font = SceneKit.Font;
            // The button's command is stored on a HudAction component. The click sound is added
            // only when sfx is a live Unity object, so a missing Sfx leaves the buttons silent.
            Button Action(Transform parent, string name, string caption, HudCommand command, Vector2 anchor, Vector2 pos, Vector2 box, bool counted = false)
            {
                var button = UiKit.MakeButton(name, parent, font, caption, 28, null);
                ((RectTransform)button.transform).Place(anchor, pos, box);
                var action = button.gameObject.AddComponent<HudAction>();
                action.command = command;
                // A counted button gets a gold badge whose label becomes the action's counter,
                // read back below for undo and hint.
                if (counted)
                {
                    var badge = UiKit.Panel("Counter", button.transform, UiKit.Gold, false);
                    badge.rectTransform.Place(TopRight, new Vector2(8f, 10f), new Vector2(42f, 34f));
                    action.counter = UiKit.Label("Text", badge.transform, font, "", 24, UiKit.Ink);
                    action.counter.rectTransform.Stretch();
                }
                if (sfx) button.onClick.AddListener(() => sfx.Play(sfx.click));
                return button;
            }
            Image Layer(Transform parent, string name, string sprite)
            {
                // Layers take no raycasts so stacked layers don't swallow clicks; the lantern body
                // turns it back on for itself.
                var image = UiKit.Box(name, parent).gameObject.AddComponent<Image>();
                image.sprite = Sprite(sprite);
                image.raycastTarget = false;
                image.rectTransform.Stretch();
                return image;
            }
            RectTransform Sheet(string name, Vector2 size)
            {
                var dim = SceneKit.Fill(canvas.transform, name, new Color(0f, 0f, 0f, .55f), true);
                var paper = UiKit.Panel("Paper", dim.transform, UiKit.Paper).rectTransform.Place(Centre, Vector2.zero, size);
                UiKit.Border(paper.gameObject, new Color(.2f, .14f, .08f, .9f), 3f);
                return paper;
            }

            // Top left: the mentor's portrait (base, expression, pupils) and the zone the speech bubble grows from.
            hud.topLeft = UiKit.Box("Top left", canvas.transform).Place(TopLeft, Vector2.zero, new Vector2(820f, 220f));
            // The layers are added base, expression, eyes, and later siblings draw on top, so the
            // eyes are topmost.
            var portrait = UiKit.Box("Portrait", hud.topLeft).Place(TopLeft, new Vector2(16f, -12f), new Vector2(170f, 200f)).gameObject.AddComponent<PortraitExpression>();
            portrait.baseLayer = Layer(portrait.transform, "Base", "PortraitBase");
            portrait.expressionLayer = Layer(portrait.transform, "Expression", "NeutralOpen");
            portrait.eyesLayer = Layer(portrait.transform, "Eyes", "PortraitEyes");
            portrait.neutralOpen = Sprite("NeutralOpen"); portrait.neutralClosed = Sprite("NeutralClosed");
            portrait.smileOpen = Sprite("SmileOpen"); portrait.smileClosed = Sprite("SmileClosed");
            portrait.sadOpen = Sprite("SadOpen"); portrait.sadClosed = Sprite("SadClosed");
            portrait.puckerOpen = Sprite("PuckerOpen"); portrait.puckerClosed = Sprite("PuckerClosed");
            // An empty box only reserves the space to the portrait's right.
            UiKit.Box("Future dialogue bubble space", hud.topLeft).Place(TopLeft, new Vector2(230f, -40f), new Vector2(560f, 150f));

            // Top right: the four actions (undo and hint with their counters), the night's title and its lamps.
            hud.topRight = UiKit.Box("Top right", canvas.transform).Place(TopRight, Vector2.zero, new Vector2(780f, 220f));
            // Measured from the right edge: undo at -580, hint at -380, restart at -200 and pause
            // at -20.
            hud.undo = Action(hud.topRight, "Undo", "Шаг назад", HudCommand.Undo, TopRight, new Vector2(-580f, -16f), new Vector2(180f, 64f), true);
            hud.hint = Action(hud.topRight, "Hint", "Подсказка", HudCommand.Hint, TopRight, new Vector2(-380f, -16f), new Vector2(180f, 64f), true);
            hud.restart = Action(hud.topRight, "Restart", "Заново", HudCommand.Restart, TopRight, new Vector2(-200f, -16f), new Vector2(160f, 64f));
            hud.pause = Action(hud.topRight, "Pause", "Пауза", HudCommand.Pause, TopRight, new Vector2(-20f, -16f), new Vector2(160f, 64f));
            // Action returns only the Button, so the counters are fetched back through the
            // HudAction on each button.
            hud.undoCount = hud.undo.GetComponent<HudAction>().counter;
            hud.hintCost = hud.hint.GetComponent<HudAction>().counter;
            hud.nightTitle = SceneKit.Label(hud.topRight, "Night title", "", 34, TopRight, new Vector2(-20f, -96f), new Vector2(740f, 48f), UiKit.Gold, TextAnchor.MiddleRight);
            hud.lampCount = SceneKit.Label(hud.topRight, "Lamps", "", 28, TopRight, new Vector2(-20f, -146f), new Vector2(740f, 40f), UiKit.Cream, TextAnchor.MiddleRight);

            // Bottom left, in the board's side margin: the lantern (body, then flame) and the fire left in it.
            var lantern = UiKit.Box("Lantern", canvas.transform).Place(Vector2.zero, new Vector2(14f, 14f), new Vector2(86f, 140f)).gameObject.AddComponent<LanternGlow>();
            // Only the lantern body takes clicks; the flame layer stays click-through.
            Layer(lantern.transform, "Lantern body", "LanternBody").raycastTarget = true;
            lantern.flame = Layer(lantern.transform, "Flame", "LanternFlame");
            lantern.flame.rectTransform.Place(Centre, new Vector2(0f, 6f), new Vector2(40f, 60f));
            lantern.effectTemplate = SceneKit.Shaded("Lantern glow");
            hud.lantern = lantern;
            hud.fireCount = SceneKit.Label(canvas.transform, "Fire", "", 34, Vector2.zero, new Vector2(6f, 156f), new Vector2(102f, 44f), UiKit.Gain);

            // The result: title and detail, then Restart (loss) or Next (win) beside Main menu; undo and close stay hidden.
            var result = Sheet("Result panel", new Vector2(780f, 440f));
            hud.resultTitle = SceneKit.Label(result, "Result title", "", 52, Top, new Vector2(0f, -36f), new Vector2(720f, 70f), UiKit.Ink);
            hud.resultDetail = SceneKit.Label(result, "Result detail", "", 30, Centre, new Vector2(0f, 20f), new Vector2(700f, 110f), UiKit.InkSoft);
            // Restart and Next are placed on the same spot and overlap; hud.next and
            // hud.resultNext hold the same button.
            hud.resultRestart = Action(result, "Result restart", "Начать заново", HudCommand.Restart, Bottom, new Vector2(-180f, 50f), new Vector2(320f, 72f));
            hud.resultNext = hud.next = Action(result, "Next", "Следующая ночь", HudCommand.Next, Bottom, new Vector2(-180f, 50f), new Vector2(320f, 72f));
            // The main menu button is not stored on the hud; its HudCommand alone identifies it.
            Action(result, "Result main menu", "Главное меню", HudCommand.MainMenu, Bottom, new Vector2(180f, 50f), new Vector2(320f, 72f));
            hud.resultUndo = Action(result, "Result undo", "Шаг назад", HudCommand.Undo, Bottom, new Vector2(0f, 140f), new Vector2(320f, 72f));
            hud.closeResult = Action(result, "Close result", "Закрыть", HudCommand.CloseResult, TopRight, new Vector2(-16f, -16f), new Vector2(150f, 56f));
            hud.resultPanel = result.parent.gameObject;

            // Four centred buttons 90 apart, from y 90 down to y -180.
            var pause = Sheet("Pause panel", new Vector2(560f, 560f));
            SceneKit.Label(pause, "Pause title", "ПАУЗА", 52, Top, new Vector2(0f, -36f), new Vector2(500f, 70f), UiKit.Ink);
            hud.resume = Action(pause, "Resume", "Продолжить", HudCommand.Resume, Centre, new Vector2(0f, 90f), new Vector2(380f, 72f));
            Action(pause, "Pause restart", "Начать заново", HudCommand.Restart, Centre, new Vector2(0f, 0f), new Vector2(380f, 72f));
            Action(pause, "Settings", "Настройки", HudCommand.Settings, Centre, new Vector2(0f, -90f), new Vector2(380f, 72f));
            Action(pause, "Pause main menu", "Главное меню", HudCommand.MainMenu, Centre, new Vector2(0f, -180f), new Vector2(380f, 72f));
            hud.pausePanel = pause.parent.gameObject;
            return hud;
        }

        /// <summary>
        /// Every HUD sprite is a blank of the same 4 by 5 size, whatever its name.
        /// </summary>
        static Sprite Sprite(string name) => SceneKit.Blank(name, 4f, 5f);
    }
}
