/*
 * Builds one perspective night or tutorial scene from its path. Build derives the level index and
 * campaign from the path, then creates a "Level" root holding the world camera, the
 * GameController, its sounds and a PerspectivePresentation. The presentation is given the board,
 * the lamplighter prefab, the fog and both HUDs. Tutorial scenes also get a TutorialGuide read
 * from JSON, plus the tutorial scene order. Paths lists the scenes that Program registers this
 * builder for.
 */
using System;
using System.IO;
using System.Linq;
using Solnorel.Features;
using Solnorel.Launcher;
using Solnorel.PerspectiveLevels;
using UnityEngine;
using UnityEngine.UI;

namespace Solnorel.Player
{
    // Tutorial01/02 and Night01…Night08: the level root with its camera settings, the perspective
    // camera, the controller and presentation of this night, its board, fog, sounds and HUDs.
    static class NightScene
    {
        /// <summary>
        /// Every build scene except the main menu.
        /// </summary>
        public static readonly string[] Paths = MenuScenes.BuildScenes.Where(p => p != MenuScenes.Menu).ToArray();

        public static void Build(string path)
        {
            // Returns -1 for any path not in the tutorial list.
            int tutorial = Array.IndexOf(TutorialFlow.Scenes, path);
            // Other scenes are numbered by characters 5–6 of the file name; "Night03" gives "03",
            // so index 2.
            int index = tutorial >= 0 ? tutorial : int.Parse(Path.GetFileNameWithoutExtension(path).Substring(5, 2)) - 1;
            var campaign = Resources.Load<Campaign>(tutorial >= 0 ? "Campaigns/Tutorial" : "Campaigns/Nights");
            SceneKit.Events();
            var root = new GameObject("Level");
            var rig = root.AddComponent<LevelCameraSettings>();
            // The camera is made by SceneKit, kept by the rig as its world camera, and moved under
            // the level root.
            var camera = rig.worldCamera = SceneKit.MainCamera("Perspective Camera");
            camera.transform.SetParent(root.transform, false);
            var controller = SceneKit.Add<GameController>(root.transform, "Game");
            controller.campaign = campaign;
            var sfx = SceneKit.Sounds(root.transform, controller);
            var view = SceneKit.Add<PerspectivePresentation>(root.transform, "Presentation");
            view.controller = controller;
            view.worldCamera = camera;
            view.sounds = sfx;
            view.startLevel = index;
            // The same board serves as the presentation's preview and the rig's board.
            view.previewBoard = rig.board = NightBoard.Build(root.transform, campaign.Get(index), camera);
            // The lamplighter is built while the asset scope is open, becoming the presentation's
            // player prefab.
            using (UnityEngine.StandIn.Player.Assets()) view.playerPrefab = Lamplighter();
            view.fog = Fog(root.transform, camera, controller);
            // The legacy HUD is built before the ArtistHud; the two fill different fields.
            LegacyHud(root.transform, view, controller);
            NightHud.Build(root.transform, controller, view, sfx);
            // Night scenes end here; only tutorials go on.
            if (tutorial < 0) return;
            // FromJsonOverwrite fills the new TutorialGuide's fields in place; tutorial index 0
            // reads "Tutorial01.json" through the :00 format.
            JsonUtility.FromJsonOverwrite(SceneKit.Data($"Tutorial/Tutorial{tutorial + 1:00}.json"), root.AddComponent<TutorialGuide>());
            view.levelScenes = TutorialFlow.Scenes;
            view.afterLastScene = TutorialFlow.FirstNight;
        }

        // The lamplighter: a standee whose artwork carries the walking legs and the torch flame.
        static GameObject Lamplighter()
        {
            // With a null parent, the standee is made at the top level, outside the board.
            var standee = NightBoard.Standee(null, "Lamplighter", SceneKit.Blank("lamplighter", .9f, 1.9f, true));
            var art = standee.artwork;
            var legs = art.gameObject.AddComponent<WalkRig>();
            legs.body = art;
            // Both legs are lifted .45 and then spread ±.12 on X.
            legs.frontLeg = NightBoard.Picture(art.transform, "Front leg", SceneKit.Blank("leg", .2f, .7f), false, .45f).transform;
            legs.backLeg = NightBoard.Picture(art.transform, "Back leg", SceneKit.Blank("leg", .2f, .7f), false, .45f).transform;
            legs.frontLeg.localPosition += Vector3.right * .12f;
            legs.backLeg.localPosition -= Vector3.right * .12f;
            var flame = NightBoard.Picture(art.transform, "Flame", SceneKit.Blank("flame", .35f, .5f, true), false);
            flame.transform.localPosition = new Vector3(.42f, 1.72f, -.01f);
            flame.gameObject.AddComponent<FlameFX>();
            return standee.gameObject;
        }

        // The world camera renders into the fog's texture; the fog draws it under the HUD.
        static OvalFogOutput Fog(Transform root, Camera camera, GameController controller)
        {
            // Sort order -10 keeps the fog canvas under the legacy HUD at 5 and the ArtistHud at
            // 10.
            var canvas = UiKit.OverlayCanvas("Oval fog", -10);
            canvas.transform.SetParent(root, false);
            var fog = canvas.gameObject.AddComponent<OvalFogOutput>();
            // The world image fills the canvas and takes no raycasts, so clicks reach what lies
            // behind it.
            fog.output = UiKit.Box("World through fog", canvas.transform).gameObject.AddComponent<RawImage>();
            fog.output.rectTransform.Stretch();
            fog.output.raycastTarget = false;
            fog.worldCamera = camera;
            fog.controller = controller;
            // The fog uses a fresh settings instance with default values.
            fog.settings = ScriptableObject.CreateInstance<OvalFogSettings>();
            fog.fogMaterial = SceneKit.Shaded("Oval fog");
            return fog;
        }

        // The presentation's old HUD, kept on a disabled canvas (the ArtistHud replaces it).
        static void LegacyHud(Transform root, PerspectivePresentation view, GameController controller)
        {
            var canvas = UiKit.OverlayCanvas("Legacy HUD (disabled)", 5);
            canvas.transform.SetParent(root, false);
            var t = canvas.transform;
            Vector2 top = new Vector2(.5f, 1f), left = new Vector2(0f, 1f), bottom = new Vector2(.5f, 0f);
            view.title = SceneKit.Label(t, "Title", "", 40, top, new Vector2(0, -40), new Vector2(1200, 60));
            view.fireText = SceneKit.Label(t, "Fire", "", 30, left, new Vector2(30, -110), new Vector2(360, 44));
            view.lampsText = SceneKit.Label(t, "Lamps", "", 30, left, new Vector2(30, -160), new Vector2(360, 44));
            view.fireFill = UiKit.Panel("Fire fill", t, UiKit.Gold, false);
            view.fireFill.rectTransform.Place(left, new Vector2(30, -200), new Vector2(360, 16));
            view.undoButton = SceneKit.Button<Button>(t, "Undo", "", bottom, new Vector2(-200, 40), new Vector2(360, 70));
            view.hintButton = SceneKit.Button<Button>(t, "Hint", "", bottom, new Vector2(200, 40), new Vector2(360, 70));
            // The buttons are wired to the controller even though the canvas is disabled below.
            view.undoButton.onClick.AddListener(controller.Undo);
            view.hintButton.onClick.AddListener(controller.ShowHint);
            // Each button's caption is its child Text, created by SceneKit.Button.
            view.undoText = view.undoButton.GetComponentInChildren<Text>();
            view.hintText = view.hintButton.GetComponentInChildren<Text>();
            view.resultPanel = UiKit.Panel("Result", t, UiKit.Night).rectTransform.Place(new Vector2(.5f, .5f), Vector2.zero, new Vector2(900, 240)).gameObject;
            view.resultText = SceneKit.Label(view.resultPanel.transform, "Text", "", 36, new Vector2(.5f, .5f), Vector2.zero, new Vector2(860, 200));
            // The canvas is disabled only after the presentation holds all of its fields.
            canvas.gameObject.SetActive(false);
        }
    }
}
