using System;
using System.Collections.Generic;
using UnityEngine;

namespace Solnorel
{
    /// <summary>
    /// One night of the route. A ScriptableObject, not a struct in code: the
    /// level sequence is content, and a designer should be able to retile a map
    /// without a build round-trip.
    ///
    /// Строки `map`: 'L' фонарь, 'X' тройной фонарь (огня не возвращает),
    /// 'S' штормовой фонарь — зажигается, лишь когда огня после входа осталось
    /// не меньше порога кампании, 'G' газовый колодец, 'F' жаровня (+огонь),
    /// 'K' ключ, 'D' закрытые ворота, 'P' старт, '.' мостовая, '~' лужа,
    /// 'W' вода, 'B' разводной мост, '#' здание.
    /// </summary>
    [CreateAssetMenu(fileName = "Night", menuName = "Фонарщик/Ночь (уровень)", order = 0)]
    public class LevelData : ScriptableObject
    {
        [Header("Ночь")]
        [Tooltip("Ключ для сохранения прогресса.")]
        public string id = "night";
        [Min(1)] public int number = 1;
        public string title = "Новая ночь";
        public string district = "Район";
        [TextArea(2, 5)]
        public string blurb;

        [Header("Огонь")]
        [Tooltip("Запас огня сверх минимально необходимого для идеального маршрута.")]
        [Min(0)] public int slack = 3;

        [Header("Огонь в процентах")]
        [Tooltip("Сколько процентов огня стоит шаг по улице, мосту, воротам. "
            + "Факел всегда 100%. 0 — ночь в старых единицах (факел = минимум + запас).")]
        [Min(0)] public int stepCost;
        [Tooltip("Шаг по луже, %. 0 — вдвое дороже улицы.")]
        [Min(0)] public int puddleCost;
        [Tooltip("Газовый колодец, +%. 0 — как четыре шага.")]
        [Min(0)] public int ventGain;
        [Tooltip("Жаровня, +% один раз за попытку; выше 100% огонь не поднимается. 0 — значение из правил кампании.")]
        [Min(0)] public int brazierGain;

        public bool Percent => stepCost > 0;

        [Header("Вода")]
        [Tooltip("Как вода собирается из точек 'W': в озёра (пятна) или в реку (русло).")]
        public WaterStyle waterStyle;

        [Header("Внешний вид")]
        [Tooltip("Префаб вида этой ночи. Пусто — вид строится автоматически из темы.")]
        public LevelView viewPrefab;
        [Tooltip("Свой фон для этой ночи (необязательно).")]
        public GameObject backgroundOverride;

        [Header("Карта (рисуйте в рисовалке выше или правьте строки)")]
        public List<string> map = new List<string>();

        public int Columns
        {
            get
            {
                var c = 0;
                if (map != null)
                    foreach (var row in map)
                        if (row != null && row.Length > c) c = row.Length;

                return c;
            }
        }

        public int Rows => map?.Count ?? 0;

        public char GetChar(int c, int r)
        {
            // Anything out of range reads as a space, which HexMap treats as Void.
            if (map == null || r < 0 || r >= map.Count || map[r] == null || c < 0 || c >= map[r].Length) return ' ';
            return map[r][c];
        }

        public void SetChar(int c, int r, char ch)
        {
            if (map == null) map = new List<string>();
            while (map.Count <= r) map.Add(string.Empty);
            var row = map[r] ?? string.Empty;
            // Writing past a row's end pads it with spaces and adds missing rows as empty strings.
            if (row.Length <= c) row = row.PadRight(c + 1, ' ');
            var chars = row.ToCharArray();
            chars[c] = ch;
            // Trailing spaces are trimmed, so erasing a cell at a row's end shortens the row.
            map[r] = new string(chars).TrimEnd(' ');
        }
    }
}
