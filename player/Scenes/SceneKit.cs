using System.IO;
using Solnorel.Features;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace Solnorel.Player
{
    // Pieces every scene builder needs: camera, event system, UI boxes and the assets by path.
    static class SceneKit
    {
        public static Camera MainCamera(string name = "Main Camera")
        {
            var go = new GameObject(name, typeof(Camera), typeof(AudioListener)) { tag = "MainCamera" };
            return go.GetComponent<Camera>();
        }

        public static EventSystem Events() =>
            new GameObject("EventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule)).GetComponent<EventSystem>();

        public static Font Font => UiKit.FontFrom(null);

        public static Text Label(Transform parent, string name, string text, int size, Vector2 anchor, Vector2 pos, Vector2 box)
        {
            var label = UiKit.Label(name, parent, Font, text, size, UiKit.Cream);
            label.rectTransform.Place(anchor, pos, box);
            return label;
        }

        public static T Button<T>(Transform parent, string name, string caption, Vector2 anchor, Vector2 pos, Vector2 box) where T : Button
        {
            var image = UiKit.Panel(name, parent, UiKit.Night);
            image.rectTransform.Place(anchor, pos, box);
            var button = image.gameObject.AddComponent<T>();
            button.targetGraphic = image;
            UiKit.Label("Label", image.transform, Font, caption, 34, UiKit.Cream).rectTransform.Stretch(6f);
            return button;
        }

        public static Image Fill(Transform parent, string name, Color color)
        {
            var image = UiKit.Panel(name, parent, color, false);
            image.sprite = null;
            image.rectTransform.Stretch();
            return image;
        }

        public static T Asset<T>(string path) where T : Object => Resources.Load<T>(path);

        public static string Data(string path) => File.ReadAllText(Path.Combine(System.AppContext.BaseDirectory, "Resources", path));
    }
}
