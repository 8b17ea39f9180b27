using System.Linq;
using Solnorel.Features;
using Solnorel.Launcher;
using UnityEngine;
using UnityEngine.UI;

namespace Solnorel.Player
{
    // MainMenu: camera, event system, the menu canvas with its four buttons and rain, and the
    // level selection prefab.
    static class MainMenuScene
    {
        public static void Build()
        {
            SceneKit.MainCamera();
            SceneKit.Events();
            var canvas = UiKit.OverlayCanvas("Main Menu", 0);
            var menu = canvas.gameObject.AddComponent<MainMenuView>();
            // The fills are added in this order because later UI siblings draw over earlier ones,
            // so the translucent night shade tints the background.
            SceneKit.Fill(canvas.transform, "Town background", new Color(0.08f, 0.07f, 0.09f, 1f));
            SceneKit.Fill(canvas.transform, "Night shade", new Color(0f, 0f, 0.05f, 0.4f));
            SceneKit.Label(canvas.transform, "Title", "Фонарщик", 96, new Vector2(.5f, 1f), new Vector2(0, -120), new Vector2(1200, 140));
            // All four buttons share the centre anchor and step 100 units down, from y 150 to y
            // -150, so 84-high buttons leave 16-unit gaps.
            var top = new Vector2(.5f, .5f);
            menu.newGameButton = SceneKit.Button<MenuButton>(canvas.transform, "New Game", "Новая игра", top, new Vector2(0, 150), new Vector2(520, 84));
            menu.levelMapButton = SceneKit.Button<MenuButton>(canvas.transform, "Level Selection", "Выбрать уровень", top, new Vector2(0, 50), new Vector2(520, 84));
            menu.settingsButton = SceneKit.Button<MenuButton>(canvas.transform, "Settings", "Настройки", top, new Vector2(0, -50), new Vector2(520, 84));
            menu.quitButton = SceneKit.Button<MenuButton>(canvas.transform, "Quit", "Выход", top, new Vector2(0, -150), new Vector2(520, 84));
            menu.newGameButton.onClick.AddListener(menu.NewGame);
            menu.quitButton.onClick.AddListener(menu.Quit);
            menu.statusText = SceneKit.Label(canvas.transform, "Status", "", 30, new Vector2(.5f, 0f), new Vector2(0, 90), new Vector2(1200, 60));
            SceneKit.Add<AudioSource>(canvas.transform, "Rain").loop = true;
            // The using block disposes the asset scope as soon as the prefab has been built.
            using (UnityEngine.StandIn.Player.Assets()) menu.levelSelectionPrefab = LevelSelection();
        }

        static LevelSelectionView LevelSelection()
        {
            // Sort order 10 puts this overlay canvas above the menu canvas at 0.
            var canvas = UiKit.OverlayCanvas("Level Selection", 10);
            var dim = canvas.gameObject.AddComponent<Image>();
            dim.color = new Color(0f, 0f, 0f, 0.6f);
            var view = canvas.gameObject.AddComponent<LevelSelectionView>();
            var paper = UiKit.Panel("Paper", canvas.transform, UiKit.Paper).rectTransform.Place(new Vector2(.5f, .5f), Vector2.zero, new Vector2(1500, 900));
            view.campaign = Resources.Load<Campaign>("Campaigns/Nights");
            // Keeps the build list order, so button i lines up with the i-th scene whose path
            // contains "/PerspectiveLevels/".
            view.levelScenes = MenuScenes.BuildScenes.Where(p => p.Contains("/PerspectiveLevels/")).ToArray();
            view.levelButtons = new Button[8];
            view.levelStatus = new Text[8];
            // Four columns 350 apart and two rows 230 apart; for i = 5, x = -525 + 1·350 = -175
            // and y = 170 - 1·230 = -60.
            for (int i = 0; i < 8; i++)
            {
                var at = new Vector2(-525 + i % 4 * 350, 170 - i / 4 * 230);
                var level = view.campaign.Get(i);
                view.levelButtons[i] = SceneKit.Button<Button>(paper, $"Night {i + 1}", $"{level.number}. {level.title}", new Vector2(.5f, .5f), at, new Vector2(320, 130));
                // Each status line sits 90 units below its button's centre.
                view.levelStatus[i] = SceneKit.Label(paper, $"Night {i + 1} status", "", 26, new Vector2(.5f, .5f), at - new Vector2(0, 90), new Vector2(320, 40), UiKit.Ink);
            }
            view.tutorialButton = SceneKit.Button<Button>(paper, "Tutorial", "Обучение", new Vector2(.5f, 1f), new Vector2(-400, -90), new Vector2(360, 90));
            view.tutorialStatus = SceneKit.Label(paper, "Tutorial status", "", 26, new Vector2(.5f, 1f), new Vector2(-400, -160), new Vector2(360, 40), UiKit.Ink);
            view.hint = SceneKit.Label(paper, "Hint", "", 28, new Vector2(.5f, 1f), new Vector2(200, -110), new Vector2(700, 130), UiKit.Ink);
            view.backButton = SceneKit.Button<Button>(paper, "Back", "Назад", new Vector2(.5f, 0f), new Vector2(0, 80), new Vector2(320, 84));
            return view;
        }
    }
}
