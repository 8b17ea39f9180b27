using System.Collections.Generic;
using UnityEngine;

namespace Solnorel
{
    /// <summary>
    /// The night sequence. It carries the title, the balance tuning and the
    /// level list, so a rebalance never needs another code change.
    /// </summary>
    [CreateAssetMenu(fileName = "Campaign", menuName = "Фонарщик/Кампания", order = 1)]
    public class Campaign : ScriptableObject
    {
        public string title = "Фонарщик";
        [TextArea(2, 4)]
        public string tagline = "Лондон, 1868. Газовые рожки гаснут один за другим.";
        /// <summary>
        /// Shared by every night; GameRulesConfig.ForLevel makes a per-level copy.
        /// </summary>
        public GameRulesConfig rules = new GameRulesConfig();
        public List<LevelData> levels = new List<LevelData>();

        public int Count => levels == null ? 0 : levels.Count;
        /// <summary>
        /// Out-of-range or missing lists give null instead of throwing.
        /// </summary>
        public LevelData Get(int index) => levels == null || index < 0 || index >= levels.Count ? null : levels[index];
        public int IndexOf(LevelData level) => levels == null ? -1 : levels.IndexOf(level);
    }
}
