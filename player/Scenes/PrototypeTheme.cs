/*
 * Builds the prototype VisualTheme in code: Build creates the ScriptableObject and fills its slots
 * with freshly made GameObjects, from board cells and street links to markers, text tags, scenery
 * and the player figure. Each part drawn here is a SpriteRenderer made by Picture on a SceneKit
 * blank sprite, so parts differ only by size, tint, scale and sorting order. Cell gives a tile its
 * floor and its stand and label points, and Lamp, Vent and Bridge then add their view component on
 * top. Hole adds a DarkHole to a glow picture for the lights. Sprites are cached by name in
 * SceneKit, so the first size asked for a name wins.
 */
using Solnorel.Features;
using TMPro;
using UnityEngine;
using UnityEngine.U2D;
using static Solnorel.Player.SceneKit;

namespace Solnorel.Player
{
    // The classic board's theme and its prefabs (made as assets: call inside Player.Assets()).
    // Art is missing: blank sprites, tinted per part.
    static class PrototypeTheme
    {
        static readonly Color Warm = new Color(1f, .78f, .45f), Cool = new Color(.55f, .9f, .85f), Stone = new Color(.42f, .4f, .38f);

        /// <summary>
        /// Puts a SpriteRenderer on a new child raised y units. Scale applies to x and y only,
        /// leaving z at 1. With a null parent the picture becomes a root object, which is how Build
        /// makes its standalone prefabs.
        /// </summary>
        public static SpriteRenderer Picture(Transform parent, string name, Sprite sprite, Color color, float scale = 1f, int order = 0, float y = 0f)
        {
            var r = Add<SpriteRenderer>(parent, name, y);
            r.transform.localScale = new Vector3(scale, scale, 1f);
            r.sprite = sprite;
            r.color = color;
            r.sortingOrder = order;
            return r;
        }

        // A light cut out of the night: the glow sprite on the hole itself.
        static DarkHole Hole(Transform parent, string name, float radius, Color color, bool on = true)
        {
            // Sorting order 3 at unit scale. Passing on as false leaves the object inactive, as
            // Lamp does for its light.
            var hole = Picture(parent, name, Blank("Glow"), color, 1f, 3).gameObject.AddComponent<DarkHole>();
            hole.radius = radius;
            hole.gameObject.SetActive(on);
            return hole;
        }

        static CellView Cell(char glyph, Color floor)
        {
            // The root is named after the glyph, for example Cell '~', and the glyph is kept in
            // symbol.
            var cell = new GameObject($"Cell '{glyph}'").AddComponent<CellView>();
            cell.symbol = glyph;
            // The hex is 1.7 by 1.4 units shown at .9 scale, so about 1.53 by 1.26. At order 1 it
            // sits under the cell's other parts. The stand point is .05 above the centre and the
            // label point .8 above it.
            cell.floor = Picture(cell.transform, "Floor", Blank("Hex", 1.7f, 1.4f), floor, .9f, 1);
            cell.standPoint = Node(cell.transform, "Stand", .05f);
            cell.labelPoint = Node(cell.transform, "Label", .8f);
            return cell;
        }

        static CellView Lamp(char glyph, bool grand)
        {
            var cell = Cell(glyph, Stone);
            var lamp = Add<LampView>(cell.transform, grand ? "Grand Lamp" : "Lamp");
            // A standing sprite of .3 by 1 unit, which is a 9 by 32 texture with its pivot at the
            // foot. Unlit and lit posts share it and differ only by tint.
            var post = Blank("Lamp Post", .3f, 1f, true);
            lamp.grand = grand;
            lamp.popTarget = lamp.transform;
            // Stone * .6f scales all four channels, so alpha drops to .6 as well as the colour
            // darkening. Grand lamps draw the post 1.3 times larger.
            lamp.unlit = Picture(lamp.transform, "Unlit", post, Stone * .6f, grand ? 1.3f : 1f, 10).gameObject;
            lamp.lit = Picture(lamp.transform, "Lit", post, Warm, grand ? 1.3f : 1f, 10).gameObject;
            // Starts unlit, so only the dark post shows.
            lamp.lit.SetActive(false);
            // Flash and rays start fully transparent and sit .9 units up. Flash draws above the
            // posts at 11 and rays behind them at 9.
            lamp.flash = Picture(lamp.transform, "Flash", Blank("Glow"), new Color(1f, .9f, .7f, 0f), .8f, 11, .9f);
            lamp.rays = Picture(lamp.transform, "Rays", Blank("Rays", 2f, 2f), new Color(1f, .85f, .5f, 0f), 1f, 9, .9f);
            lamp.sparks = Add<ParticleSystem>(lamp.transform, "Sparks", .9f);
            // The light radius is 2.6 for grand lamps and 1.8 otherwise, and it starts off.
            lamp.hole = Hole(lamp.transform, "Light", grand ? 2.6f : 1.8f, Warm, false);
            cell.lamp = lamp;
            return cell;
        }

        static CellView Vent()
        {
            var cell = Cell('G', Stone);
            var vent = Add<VentView>(cell.transform, "Vent");
            vent.full = Picture(vent.transform, "Full", Blank("Vent", .6f, .4f), Cool, 1f, 5).gameObject;
            // Blank("Vent") returns the sprite already cached by the line above. The spent state
            // therefore gets the same .6 by .4 sprite (a 19 by 12 texture), not the 1 by 1
            // default.
            vent.spent = Picture(vent.transform, "Spent", Blank("Vent"), Stone * .6f, 1f, 5).gameObject;
            vent.spent.SetActive(false);
            // Unlike a lamp's light, the gas glow starts on.
            vent.hole = Hole(vent.transform, "Gas Glow", 1.2f, Cool);
            // The burst starts transparent and, at order 12, draws above every other part of the
            // cell.
            vent.burst = Picture(vent.transform, "Burst", Blank("Burst", .5f, 1.2f, true), new Color(.6f, .95f, 1f, 0f), 1f, 12);
            cell.vent = vent;
            return cell;
        }

        static CellView Bridge()
        {
            var cell = Cell('B', new Color(.45f, .32f, .2f));
            var bridge = Add<BridgeView>(cell.transform, "Bridge");
            // The plank at order 2 covers the floor. The leaf at order 6 is kept only as a
            // transform.
            bridge.deck = Picture(bridge.transform, "Plank", Blank("Plank", 1f, .35f), new Color(.5f, .36f, .22f), 1f, 2);
            bridge.leaf = Picture(bridge.transform, "Leaf", Blank("Leaf", .9f, .5f), new Color(.55f, .4f, .25f), 1f, 6).transform;
            cell.bridge = bridge;
            return cell;
        }

        static StreetLink Street(string name, bool bridge, Color color)
        {
            var link = new GameObject(name).AddComponent<StreetLink>();
            // Reads a SpriteShapeRenderer on the same object. Nothing here adds one, so it is
            // expected to arrive with StreetLink.
            link.GetComponent<SpriteShapeRenderer>().color = color;
            link.bridgeLink = bridge;
            return link;
        }

        // A canvas in the world carrying one TMP text (the cost bubble, the floater).
        static T Tag<T>(string name, Color color) where T : Component
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Canvas));
            var canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            // Order 50 is above every sprite order set in this class, including the bubble back at
            // 49.
            canvas.sortingOrder = 50;
            ((RectTransform)go.transform).sizeDelta = new Vector2(120, 60);
            // A 120 by 60 canvas at .01 scale makes a tag 1.2 by .6 units in the world.
            go.transform.localScale = new Vector3(.01f, .01f, 1f);
            var label = UiKit.Box("Text", go.transform).gameObject.AddComponent<TextMeshProUGUI>();
            label.rectTransform.Stretch();
            label.fontSize = 40;
            label.color = color;
            // The text takes no raycasts, so the tag does not catch pointer input.
            label.raycastTarget = false;
            // T goes on the canvas root, and the text stays on its child.
            return go.AddComponent<T>();
        }

        static GameObject Standing(string name, Sprite sprite, Color color, int order)
        {
            var root = new GameObject(name);
            // The shadow is the glow sprite tinted black at 30% opacity and shown at .6 scale. One
            // order below the body, it draws beneath it.
            Picture(root.transform, "Shadow", Blank("Glow"), new Color(0f, 0f, 0f, .3f), .6f, order - 1);
            Picture(root.transform, "Body", sprite, color, 1f, order);
            return root;
        }

        /// <summary>
        /// Each call makes a new theme and new objects. Only sprites and materials are shared,
        /// through SceneKit's name caches.
        /// </summary>
        public static VisualTheme Build()
        {
            var theme = ScriptableObject.CreateInstance<VisualTheme>();
            theme.name = "Prototype Theme";
            theme.cellStreet = Cell('.', Stone);
            theme.cellPuddle = Cell('~', new Color(.3f, .38f, .5f));
            theme.cellLamp = Lamp('L', false);
            theme.cellGrand = Lamp('X', true);
            theme.cellVent = Vent();
            theme.cellStart = Cell('P', new Color(.55f, .45f, .3f));
            theme.cellBridge = Bridge();
            // The water cell's floor is only 30% opaque, so whatever is drawn below it shows
            // through.
            theme.cellWater = Cell('W', new Color(.15f, .25f, .4f, .3f));

            theme.street = Street("Street", false, Stone);
            theme.bridgeStreet = Street("Bridge Street", true, new Color(.5f, .36f, .22f));
            theme.square = new GameObject("Paved Square").AddComponent<PavedSquare>();
            var water = Picture(null, "Water", Blank("Water Plane"), new Color(.1f, .2f, .35f), 1f, -5);
            // Shaded finds the shader Solnorel/Water and caches the material under that name.
            water.sharedMaterial = Shaded("Water");
            theme.water = water.gameObject.AddComponent<WaterSurface>();

            // The plate under the map, with its dashed border crawling round (a LineRenderer).
            var plate = Picture(null, "Map Plate", Blank("Plate"), new Color(.2f, .17f, .14f), 1f, -10);
            // Sliced mode lets the plate's size be set apart from its transform scale.
            plate.drawMode = SpriteDrawMode.Sliced;
            var border = Add<LineRenderer>(plate.transform, "Dashed Border");
            border.sharedMaterial = Shaded("Dash");
            border.gameObject.AddComponent<TextureScroll>();
            theme.mapPlate = plate.gameObject;

            theme.player = Lamplighter();
            // The three markers share the Ring sprite at order 4 and differ by tint and scale.
            // Hover is the largest at 1.3.
            theme.markerReach = Picture(null, "Reach Marker", Blank("Ring"), new Color(1f, .84f, .6f, .5f), 1.2f, 4).gameObject;
            theme.markerHover = Picture(null, "Hover Marker", Blank("Ring"), new Color(1f, 1f, 1f, .8f), 1.3f, 4).gameObject;
            theme.markerHint = Picture(null, "Hint Marker", Blank("Ring"), new Color(.92f, .26f, .3f, .6f), 1.2f, 4).gameObject;
            var dot = Picture(null, "Path Dot", Blank("Dot", .15f, .15f), Color.white, 1f, 8);
            // AppearPop makes each dot grow in whenever it is enabled.
            dot.gameObject.AddComponent<AppearPop>();
            theme.pathDot = dot.gameObject;
            theme.costBubble = Tag<CostBubble>("Cost Bubble", Warm);
            // The back sits inside the canvas scaled .01, so scale 60 gives .6 world units. Order
            // 49 keeps it under the text at 50.
            theme.costBubble.back = Picture(theme.costBubble.transform, "Back", Blank("Bubble"), new Color(0f, 0f, 0f, .6f), 60f, 49);
            theme.costBubble.gameObject.AddComponent<AppearPop>();
            theme.floater = Tag<Floater>("Floater", Warm);

            theme.houses.Add(Standing("House", Blank("House", .5f, .6f, true), new Color(.3f, .26f, .24f), 7));
            theme.houses.Add(Standing("Tall House", Blank("Tall House", .45f, .85f, true), new Color(.27f, .24f, .26f), 7));
            var tree = Standing("Tree", Blank("Tree", .45f, .7f, true), new Color(.16f, .24f, .17f), 7);
            // Sway goes on the body alone, not the root, so the shadow gets none.
            tree.transform.Find("Body").gameObject.AddComponent<Sway>();
            theme.trees.Add(tree);
            return theme;
        }

        static PlayerView Lamplighter()
        {
            var view = new GameObject("Lamplighter").AddComponent<PlayerView>();
            var t = view.transform;
            // Body and flame sit under flipRoot. The lights, ground glow, dust and pose switch
            // hang on the root, outside it.
            view.flipRoot = Node(t, "Flip");
            view.body = Picture(view.flipRoot, "Body", Blank("Lamplighter", .45f, .8f, true), new Color(.2f, .18f, .25f), 1f, 20).transform;
            var flame = Picture(view.body, "Torch Flame", Blank("Flame", .2f, .3f, true), Warm, 1f, 21, .8f);
            view.torchFlame = flame.transform;
            // Overrides the .8 height given to Picture and places the flame .2 right and .8 up
            // from the body's origin.
            flame.transform.localPosition = new Vector3(.2f, .8f, 0f);
            view.torchHole = Hole(t, "Torch Light", 2f, Warm);
            // The halo is Warm at alpha .3 with radius 3.8, around the 2-unit torch light.
            view.torchHalo = Hole(t, "Torch Halo", 3.8f, new Color(1f, .78f, .45f, .3f));
            view.groundGlow = Picture(t, "Ground Glow", Blank("Glow"), new Color(1f, .78f, .45f, .35f), 1.4f, 2);
            view.torchTint = new[] { flame };
            view.dust = Add<ParticleSystem>(t, "Dust");
            // Embers are a child of the flame, so they move with it.
            view.embers = Add<ParticleSystem>(flame.transform, "Embers");
            // Named poses of the figure; the idle one shows the body.
            var poses = view.gameObject.AddComponent<StateSwitch>();
            // The only state, idle, shows the body object.
            poses.states.Add(new StateSwitch.StateEntry { state = "idle", show = new[] { view.body.gameObject } });
            poses.initialState = "idle";
            return view;
        }
    }
}
