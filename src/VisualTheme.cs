/*
 * An asset holding the prefabs and tuning values a level is built from. It covers cell prefabs per
 * map symbol, street and bridge links, squares, water, the map plate and gameplay markers. It also
 * holds numbers for grid layout, street bend and width, and house and tree placement. CellFor maps
 * a map character to its cell prefab.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Solnorel
{
    /// <summary>
    /// Оформление: префабы клеток (каждый — сам CellView для своего символа, с кругом/маркерами/
    /// состоянием), префабы домов и подложка.
    /// </summary>
    [CreateAssetMenu(menuName = "Фонарщик/Тема оформления", fileName = "Theme", order = 2)]
    public class VisualTheme : ScriptableObject
    {
        [Header("Клетки (префабы с CellView)")]
        public CellView cellStreet;
        /// <summary>
        /// Optional prefabs: CellFor substitutes a fallback when they are left empty.
        /// </summary>
        public CellView cellPuddle;
        public CellView cellLamp;
        public CellView cellGrand;
        public CellView cellVent;
        public CellView cellStart;
        public CellView cellBridge;
        /// <summary>
        /// Water has no fallback, so an empty field makes CellFor return null for 'W'.
        /// </summary>
        public CellView cellWater;

        [Header("Улицы и площади (Sprite Shape)")]
        public StreetLink street;
        public StreetLink bridgeStreet;
        [Tooltip("Мощёная площадь между тремя соседними клетками. Пусто — площади не создаются.")]
        public PavedSquare square;
        [Tooltip("Вода ночи (шейдер по точкам воды).")]
        public WaterSurface water;

        [Header("Подложка")]
        public GameObject mapPlate;

        [Header("Игра")]
        public PlayerView player;
        public GameObject markerReach;
        public GameObject markerHover;
        public GameObject markerHint;
        public GameObject pathDot;
        public CostBubble costBubble;
        public Floater floater;

        /// <summary>
        /// Unknown characters give null. Puddle, vent, start and bridge fall back to the street
        /// prefab, and the grand lamp falls back to the lamp.
        /// </summary>
        public CellView CellFor(char ch) => ch switch
        {
            '.' => cellStreet,
            '~' => cellPuddle != null ? cellPuddle : cellStreet,
            'L' => cellLamp,
            'X' => cellGrand != null ? cellGrand : cellLamp,
            'G' => cellVent != null ? cellVent : cellStreet,
            'P' => cellStart != null ? cellStart : cellStreet,
            'B' => cellBridge != null ? cellBridge : cellStreet,
            'W' => cellWater,
            _ => null,
        };
        [Header("Сетка")]
        [Tooltip("Размер гекса в юнитах.")]
        public float cellSize = 1f;
        [Tooltip("Сжатие по вертикали (перспектива).")]
        [Range(0.5f, 1f)] public float yScale = 0.82f;
        [Tooltip("Случайный изгиб улиц (доля длины). Улицы по краям площадей остаются прямыми.")]
        [Range(0f, 0.4f)] public float streetBend = 0.18f;
        [Tooltip("Ширина улицы (высота точки сплайна).")]
        public float streetWidth = 1f;

        [Header("Кварталы")]
        public List<GameObject> houses = new List<GameObject>();
        public List<GameObject> trees = new List<GameObject>();
        [Range(0f, 1f)] public float treeChance = 0.10f;
        [Tooltip("Шаг расстановки домов, юниты.")]
        public float houseSpacing = 0.56f;
        [Tooltip("Доля домов, которая остаётся у края карты (1 — все).")]
        [Range(0f, 1f)] public float houseDensityEdge = 0.95f;
        [Tooltip("Доля домов, которая остаётся в центре карты. Меньше — центр свободнее, взгляд идёт к улицам.")]
        [Range(0f, 1f)] public float houseDensityCenter = 0.35f;
        [Tooltip("Отступ домов от оси улицы, юниты.")]
        public float streetClearance = 0.36f;
        [Tooltip("Отступ домов от центра перекрёстка, юниты.")]
        public float junctionClearance = 0.6f;
        [Tooltip("Отступ домов от центра воды, юниты.")]
        public float waterClearance = 1.15f;
        public float plateMargin = 0.9f;

        [Header("Цвета подписей")]
        public Color floaterGas = new(1f, 0.84f, 0.6f);
        public Color floaterCool = new(0.62f, 0.91f, 0.85f);
    }
}
