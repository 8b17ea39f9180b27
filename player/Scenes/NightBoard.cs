/*
 * Turns one level's map into a PerspectiveBoard on the XZ plane. A HexMap supplies the node cells
 * and their adjacency. Each node becomes a PerspectiveNode at its hex position, and each adjacent
 * pair becomes one PerspectiveStreet. Build then adds the paper ground, a PerspectiveWater over
 * water and bridge cells, and house and tree standees on building and void cells. Node fills a
 * shared anchor list as a side effect, which Build hands to LampNodeOffset once every node exists.
 * Picture and Standee are public so the night scene can reuse them for the lamplighter.
 */
using System.Collections.Generic;
using System.Linq;
using Solnorel.PerspectiveLevels;
using Solnorel.PerspectiveLevels.ArtistUI;
using UnityEngine;
using static Solnorel.Player.SceneKit;

namespace Solnorel.Player
{
    // A night's board built from its map: a node per HexMap node (in node order), streets between
    // neighbours, bridges, water, ground and the neighbourhood decor. Art is missing: blank sprites.
    static class NightBoard
    {
        // Hex size: neighbours stand √3·1.65 ≈ 2.86 apart, the cell PerspectiveWater expects.
        const float Size = 1.65f;
        /// <summary>
        /// Adds a sprite child raised by lift; a flat one is turned 90° about X so a sprite drawn
        /// in XY lies in the XZ ground plane.
        /// </summary>
        public static SpriteRenderer Picture(Transform parent, string name, Sprite sprite, bool flat, float lift = 0f)
        {
            var renderer = Add<SpriteRenderer>(parent, name, lift);
            if (flat) renderer.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            renderer.sprite = sprite;
            return renderer;
        }

        // A painted figure standing on the ground, turned to the camera by PerspectiveStandee.
        public static PerspectiveStandee Standee(Transform parent, string name, Sprite sprite)
        {
            // Both the upright artwork and the flat shadow use the same sprite; the shadow is
            // lifted .018 so it sits just above the ground.
            var standee = Add<PerspectiveStandee>(parent, name);
            standee.artwork = Picture(standee.transform, "Artwork (flat sprite)", sprite, false);
            standee.castShadow = Picture(standee.transform, "Shadow", sprite, true, .018f);
            return standee;
        }

        /// <summary>
        /// HexMap returns a 2D position; its y becomes world z, so every node stands at height 0.
        /// </summary>
        static Vector3 At(Vector2Int cell)
        {
            var p = HexMap.CellToLocal(cell, Size);
            return new Vector3(p.x, 0f, p.y);
        }

        public static PerspectiveBoard Build(Transform parent, LevelData level, Camera camera)
        {
            // The map is read with a default GameRulesConfig.
            var map = new HexMap(level.map, new GameRulesConfig());
            var board = Add<PerspectiveBoard>(parent, "Board · " + level.title);
            board.level = level;
            Ground(board.transform);
            var anchors = new List<LampNodeOffset.Anchor>();
            // Node i of the board is node i of the map. The anchor list is filled inside this
            // Select, so ToArray must run before the anchors are copied below.
            board.nodes = Enumerable.Range(0, map.NodeCount).Select(i => Node(board.transform, map, i, anchors)).ToArray();
            var offset = board.gameObject.AddComponent<LampNodeOffset>();
            offset.viewCamera = camera;
            offset.anchors = anchors.ToArray();

            var streets = SceneKit.Node(board.transform, "Streets");
            var links = new List<(int a, int b)>();
            // The j > i filter makes one street per neighbour pair: if 2 and 5 list each other,
            // only "Street 2-5" is made. The same pairs are kept in links for Water.
            for (int i = 0; i < map.NodeCount; i++)
                foreach (int j in map.adj[i].Where(j => j > i))
                {
                    links.Add((i, j));
                    var street = Add<PerspectiveStreet>(streets, $"Street {i}-{j}");
                    street.from = board.nodes[i].transform;
                    street.to = board.nodes[j].transform;
                    street.GetComponent<MeshRenderer>().sharedMaterial = Shaded("Street");
                }
            // Water runs after the streets because it needs the collected links.
            Water(board.transform, map, links);
            Decor(board, map);
            return board;
        }

        static PerspectiveNode Node(Transform parent, HexMap map, int index, List<LampNodeOffset.Anchor> anchors)
        {
            var cell = map.nodes[index];
            var node = Add<PerspectiveNode>(parent, "Node " + index);
            node.transform.localPosition = At(cell.pos);
            node.index = index;
            node.hasCell = true;
            node.cell = cell.pos;
            node.floor = Picture(node.transform, "Floor", Blank("paving", 2f, 2f), true, .005f);
            node.marker = Picture(node.transform, "Marker", Blank("marker_ring", 1.2f, 1.2f), true, .02f);
            // The marker ring starts hidden.
            node.marker.enabled = false;
            // Standing pictures: kind, unlit/spent sprite, lit/active sprite, size.
            (string kind, string off, string on, float w, float h) look =
                cell.lamp == LampKind.Normal ? ("lamp", "lamp_unlit", "lamp_lit", .7f, 2.6f)
                : cell.lamp == LampKind.Grand ? ("grand lamp", "grand_lamp_unlit", "grand_lamp_lit", .9f, 3f)
                : cell.lamp == LampKind.Storm ? ("storm lamp", "storm_lamp_unlit", "storm_lamp_lit", .8f, 2.8f)
                : cell.brazier ? ("brazier", "brazier_spent", "brazier_lit", .9f, 1.1f)
                : cell.key ? ("key", "key", null, .6f, .6f)
                : cell.kind == CellKind.Gate ? ("gate", "gate_closed", "gate_open", 1.6f, 1.8f)
                : default;
            // The look is the first match in the chain: a lamp wins over a brazier, a key or a
            // gate on the same cell. If nothing matches, default leaves kind null and the node
            // takes the flat branch.
            if (look.kind != null)
            {
                // The standee starts with the unlit or spent sprite, which also becomes the node's
                // inactive sprite.
                var standee = Standee(node.transform, look.kind, Blank(look.off, look.w, look.h, true));
                node.artwork = standee.artwork;
                node.inactiveSprite = standee.artwork.sprite;
                // The key has no second sprite, so its activeSprite is left unset.
                if (look.on != null) node.activeSprite = Blank(look.on, look.w, look.h, true);
                // Only lamps anchor their standee, and no original position is recorded here,
                // unlike the vent below.
                if (cell.lamp != LampKind.None) anchors.Add(new LampNodeOffset.Anchor { visual = standee.transform });
                // Lamps and braziers get a flat light pool under the standee, hidden until the
                // game enables it.
                if (cell.lamp != LampKind.None || cell.brazier)
                {
                    node.lightPool = Picture(standee.transform, "Light pool", Blank("light_pool", 3.2f, 3.2f), true, .01f).gameObject;
                    node.lightPool.SetActive(false);
                }
            }
            else
            {
                // Flat art priority: vent, then bridge deck, then puddle, else cobbles.
                string flat = cell.vent ? "vent" : cell.kind == CellKind.Bridge ? "bridge_deck" : cell.kind == CellKind.Puddle ? "puddle" : "cobbles";
                node.artwork = Picture(node.transform, flat, Blank(flat, 1.4f, 1.4f), true, .01f);
                if (cell.vent)
                {
                    node.inactiveSprite = node.artwork.sprite;
                    node.activeSprite = Blank("vent_spent", 1.4f, 1.4f);
                    // A vent anchors its flat picture and records the picture's local position at
                    // build time.
                    anchors.Add(new LampNodeOffset.Anchor { visual = node.artwork.transform, originalLocalPosition = node.artwork.transform.localPosition });
                }
                if (cell.kind == CellKind.Bridge) node.gameObject.AddComponent<PerspectiveBridge>();
            }
            // Without a standing look, kind is the flat picture's object name, for example
            // "cobbles" or "vent".
            node.kind = look.kind ?? node.artwork.name;
            return node;
        }

        // The paper ground the playfield stretches over the route.
        static void Ground(Transform board)
        {
            // A unit quad from -.5 to .5 in X and Z, drawn as two triangles (0,1,2 and 0,2,3),
            // with each UV at the matching corner.
            var mesh = new Mesh { name = "Paper ground quad" };
            mesh.vertices = new[] { new Vector3(-.5f, 0, -.5f), new Vector3(-.5f, 0, .5f), new Vector3(.5f, 0, .5f), new Vector3(.5f, 0, -.5f) };
            mesh.uv = new[] { Vector2.zero, Vector2.up, Vector2.one, Vector2.right };
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            mesh.RecalculateBounds();
            // Lifted -.03, the ground sits below the water at -.02 and the node pictures above 0.
            var ground = Add<MeshFilter>(board, "Paper ground XZ", -.03f);
            ground.sharedMesh = mesh;
            ground.gameObject.AddComponent<MeshRenderer>().sharedMaterial = Shaded("Paper ground");
        }

        // Water under 'W' and bridge cells, its shore kept off the land squares and streets beside it.
        static void Water(Transform board, HexMap map, List<(int a, int b)> links)
        {
            var wet = new List<HexCell>();
            // The grid is indexed [column, row]; bridge cells count as wet so water runs under
            // them.
            for (int r = 0; r < map.rows; r++)
                for (int c = 0; c < map.cols; c++)
                    if (map.grid[c, r].kind == CellKind.Water || map.grid[c, r].kind == CellKind.Bridge) wet.Add(map.grid[c, r]);
            // A map with no water or bridge cells gets no water object.
            if (wet.Count == 0) return;
            // A shore node is a non-bridge node with at least one wet neighbour. Dirs takes the
            // row because the neighbour offsets depend on it, and the pattern skips any neighbour
            // that Get does not return as a HexCell.
            bool Shore(int node) => map.nodes[node].kind != CellKind.Bridge
                && HexMap.Dirs(map.nodes[node].pos.y).Any(d => map.Get(map.nodes[node].pos + d) is HexCell n && wet.Contains(n));
            var water = Add<PerspectiveWater>(board, "Water", -.02f);
            water.cells = wet.Select(c => At(c.pos)).ToArray();
            water.land = Enumerable.Range(0, map.NodeCount).Where(Shore).Select(i => At(map.nodes[i].pos)).ToArray();
            // Keeps streets with neither end on a bridge and at least one end on the shore, each
            // packed as (ax, az, bx, bz).
            water.landStreets = links.Where(l => map.nodes[l.a].kind != CellKind.Bridge && map.nodes[l.b].kind != CellKind.Bridge && (Shore(l.a) || Shore(l.b)))
                .Select(l => { Vector3 a = At(map.nodes[l.a].pos), b = At(map.nodes[l.b].pos); return new Vector4(a.x, a.z, b.x, b.z); }).ToArray();
            // √3·1.65 ≈ 2.86, the distance between neighbouring node centres.
            water.cellRadius = Size * HexMap.Sqrt3;
            water.GetComponent<MeshRenderer>().sharedMaterial = Shaded("Water");
        }

        // Houses and trees stand on the building cells and the empty ones of the map, clear of
        // every street and lamp.
        static void Decor(PerspectiveBoard board, HexMap map)
        {
            var decor = SceneKit.Node(board.transform, LevelPlayfield.DecorName);
            for (int r = 0; r < map.rows; r++)
                for (int c = 0; c < map.cols; c++)
                {
                    var cell = map.grid[c, r];
                    // Only building and void cells get decor.
                    if (cell.kind != CellKind.Building && cell.kind != CellKind.Void) continue;
                    // Void cells always get trees; building cells get a tree when (c + r) % 3 ==
                    // 0. For example, c 4, r 2 gives a tree and c 3, r 2 gives a house.
                    bool house = cell.kind == CellKind.Building && (c + r) % 3 != 0;
                    // Two variants, "_a" and "_b", are made per prop; the standee starts with the
                    // first.
                    var looks = new[] { "_a", "_b" }.Select(v => Blank((house ? "house" : "tree") + v, house ? 2.6f : 1.8f, house ? 3.2f : 3f, true)).ToArray();
                    var standee = Standee(decor, $"{(house ? "House" : "Tree")} {c},{r}", looks[0]);
                    standee.transform.localPosition = At(cell.pos);
                    var prop = standee.gameObject.AddComponent<LevelProp>();
                    prop.kind = house ? LevelProp.Kind.House : LevelProp.Kind.Tree;
                    // (c·7 + r·3) % 5 is 0 to 4, mapped to -1, -.5, 0, .5 or 1. For example, c 1,
                    // r 1 gives 10 % 5 = 0, so -1.
                    prop.variation = (c * 7 + r * 3) % 5 / 2f - 1f;
                    var variants = standee.gameObject.AddComponent<StandeeVariants>();
                    variants.variants = looks;
                    // The board counts what it placed, one count per prop.
                    if (house) board.houseCount++; else board.treeCount++;
                }
        }
    }
}
