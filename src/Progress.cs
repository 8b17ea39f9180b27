using UnityEngine;

namespace Solnorel
{
    [System.Serializable]
    public class LevelProgress
    {
        public int stars;
        public int best;
        public int spent;
    }

    /// <summary>
    /// Progress in PlayerPrefs, keyed by level id so reordering the campaign
    /// asset never orphans a save. Only records improvements; unlocking is
    /// sequential — the journal is a line of nights, not a menu.
    /// </summary>
    public static class ProgressStore
    {
        /// <summary>
        /// Changing this prefix drops every saved record.
        /// </summary>
        const string Prefix = "solnorel2.progress.";
        const string SoundKey = "solnorel2.sound";

        public static LevelProgress Get(LevelData level)
        {
            return level == null ? null : Get(level.id);
        }

        public static LevelProgress Get(string levelId)
        {
            if (string.IsNullOrEmpty(levelId)) return null;
            var raw = PlayerPrefs.GetString(Prefix + levelId, string.Empty);
            // A hand-edited save must degrade to "not played", never throw out
            // of the title flow, so validate the fields FromJson leaves behind.
            if (string.IsNullOrEmpty(raw)) return null;
            try
            {
                var p = JsonUtility.FromJson<LevelProgress>(raw);
                // A record with stars outside 1–3 or negative numbers counts as not played.
                return p != null && p.stars >= 1 && p.stars <= 3 && p.best >= 0 && p.spent >= 0 ? p : null;
            }
            catch (System.ArgumentException)
            {
                return null;
            }
        }

        /// <summary>Night `index` is playable when every earlier one is done.</summary>
        public static bool CanPlay(Campaign campaign, int index)
        {
            // The Unity null check also catches destroyed objects.
            if (!campaign || index < 0 || index >= campaign.Count || !campaign.Get(index)) return false;
            for (var i = 0; i < index; i++)
                if (Get(campaign.Get(i)) == null) return false;
            return true;
        }

        /// <summary>Returns true when the record improved.</summary>
        public static bool RecordWin(LevelData level, int stars, int moves, int spent)
        {
            var prev = Get(level);
            // Saved only with more stars, or equal stars and less fire spent; moves alone never
            // replace a record.
            if (prev != null && stars <= prev.stars && (stars != prev.stars || spent >= prev.spent)) return false;
            var p = new LevelProgress {stars = stars, best = moves, spent = spent};
            PlayerPrefs.SetString(Prefix + level.id, JsonUtility.ToJson(p));
            // Saved straight away so a win survives a crash or forced quit.
            PlayerPrefs.Save();
            return true;
        }

        public static bool SoundOn
        {
            // Sound is on by default when no key has been stored.
            get => PlayerPrefs.GetInt(SoundKey, 1) == 1;
            set
            {
                PlayerPrefs.SetInt(SoundKey, value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }

        public static void Clear(Campaign campaign)
        {
            if (campaign != null && campaign.levels != null)
                foreach (var level in campaign.levels)
                    if (level != null) PlayerPrefs.DeleteKey(Prefix + level.id);
            PlayerPrefs.Save();
        }
    }
}
