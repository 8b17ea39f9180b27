/*
 * Static helpers shared by the scene builders make cameras, an event system, named child objects,
 * UI labels, buttons and fills, and they load data files. Blank sprites and shaded materials are
 * cached by name in two static dictionaries that last as long as the program, so repeated calls
 * return the same object. Node sets the parent and local height, and Add and the sound helper
 * build on it.
 */
using System.Collections.Generic;
using System.IO;
using Solnorel.Features;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace Solnorel.Player
{
    // Pieces every scene builder needs: camera, event system, objects, blank art, UI boxes and the assets by path.
    static class SceneKit
    {
        /// <summary>
        /// Keyed by name only: a later Blank call with the same name but another size or pivot gets
        /// the first sprite back.
        /// </summary>
        static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();
        static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();

        public static Camera MainCamera(string name = "Main Camera")
        {
            // The MainCamera tag lets Camera.main find this camera, and the AudioListener sits on
            // the same object.
            var go = new GameObject(name, typeof(Camera), typeof(AudioListener)) { tag = "MainCamera" };
            return go.GetComponent<Camera>();
        }

        /// <summary>
        /// UI input goes through InputSystemUIInputModule, the Input System's UI module.
        /// </summary>
        public static EventSystem Events() =>
            new GameObject("EventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule)).GetComponent<EventSystem>();

        public static Transform Node(Transform parent, string name, float y = 0f)
        {
            var t = new GameObject(name).transform;
            // worldPositionStays false keeps the new local values, and a null parent leaves a root
            // object.
            t.SetParent(parent, false);
            // Only y is set, so x and z stay zero.
            t.localPosition = Vector3.up * y;
            return t;
        }

        public static T Add<T>(Transform parent, string name, float y = 0f) where T : Component => Node(parent, name, y).gameObject.AddComponent<T>();

        // Art is missing: a blank sprite of w×h units, one a name; standing ones have their pivot at the foot.
        public static Sprite Blank(string name, float w = 1f, float h = 1f, bool standing = false)
        {
            if (sprites.TryGetValue(name, out var known)) return known;
            // The texture uses 32 pixels per unit, truncated, so w = .3 gives 9.6 and then 9
            // pixels. Its pixels are never written here.
            var texture = new Texture2D((int)(w * 32), (int)(h * 32)) { name = name };
            // The pivot is the centre, or the bottom middle for standing sprites, and 32 pixels
            // make one unit.
            var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, standing ? 0f : .5f), 32);
            sprite.name = name;
            return sprites[name] = sprite;
        }

        /// <summary>
        /// The shader is looked up under the Solnorel/ prefix, and the material is cached by name
        /// the same way as sprites.
        /// </summary>
        public static Material Shaded(string name) =>
            materials.TryGetValue(name, out var m) ? m : materials[name] = new Material(Shader.Find("Solnorel/" + name)) { name = name };

        public static Sfx Sounds(Transform parent, GameController controller)
        {
            var sfx = Add<Sfx>(parent, "Sfx");
            sfx.controller = controller;
            // The effects source sits on the Sfx object itself, and the ambient source on a child
            // named Rain.
            sfx.source = sfx.gameObject.AddComponent<AudioSource>();
            sfx.ambient = Add<AudioSource>(sfx.transform, "Rain");
            return sfx;
        }

        public static Font Font => UiKit.FontFrom(null);

        public static Text Label(Transform parent, string name, string text, int size, Vector2 anchor, Vector2 pos, Vector2 box, Color? color = null, TextAnchor align = TextAnchor.MiddleCenter)
        {
            // A null color falls back to UiKit.Cream.
            var label = UiKit.Label(name, parent, Font, text, size, color ?? UiKit.Cream, align);
            label.rectTransform.Place(anchor, pos, box);
            return label;
        }

        public static T Button<T>(Transform parent, string name, string caption, Vector2 anchor, Vector2 pos, Vector2 box) where T : Button
        {
            var image = UiKit.Panel(name, parent, UiKit.Night);
            image.rectTransform.Place(anchor, pos, box);
            var button = image.gameObject.AddComponent<T>();
            // The panel image is the button's target graphic, so the button's transitions act on
            // it.
            button.targetGraphic = image;
            UiKit.Label("Label", image.transform, Font, caption, 34, UiKit.Cream).rectTransform.Stretch(6f);
            return button;
        }

        public static Image Fill(Transform parent, string name, Color color, bool raycast = false)
        {
            var image = UiKit.Panel(name, parent, color, raycast);
            // The sprite is cleared so the image is a plain rectangle of the colour, stretched
            // over its parent.
            image.sprite = null;
            image.rectTransform.Stretch();
            return image;
        }

        /// <summary>
        /// Reads from a Resources folder beside the application base directory through System.IO,
        /// not Unity's Resources API. File.ReadAllText throws when the file is missing.
        /// </summary>
        public static string Data(string path) => File.ReadAllText(Path.Combine(System.AppContext.BaseDirectory, "Resources", path));
    }
}
