/*
 * Checks ProgressStore, which keeps per-level results in PlayerPrefs. Each test first points the
 * UNITY_PLAYERPREFS environment variable at a new prefs path and clears it. The checks cover when
 * RecordWin replaces a record, which stored records Get accepts, and how CanPlay unlocks the
 * campaign's nights one after another.
 */
using System;
using System.Linq;
using Solnorel.Tests.Player;
using UnityEngine;
using Xunit;

namespace Solnorel.Tests.Rules
{
    public class ProgressTests
    {
        /// <summary>
        /// Returns the new path so that a test can switch back to it later and read what was saved
        /// there.
        /// </summary>
        static string FreshPrefs()
        {
            var path = PlayerRun.NewPrefs();
            Environment.SetEnvironmentVariable("UNITY_PLAYERPREFS", path);
            PlayerPrefs.DeleteAll();
            return path;
        }

        /// <summary>
        /// Only the id matters here, since progress is stored under it.
        /// </summary>
        static LevelData Level(string id)
        {
            var l = ScriptableObject.CreateInstance<LevelData>();
            l.id = id;
            return l;
        }

        [Fact]
        public void RecordWin_ReplacesOnlyWithMoreStarsOrLessFire_AndPersists()
        {
            var file = FreshPrefs();
            var a = Level("a");
            // The arguments are the level, stars, then the values stored as best and spent.
            Assert.True(ProgressStore.RecordWin(a, 2, 9, 7));
            Assert.False(ProgressStore.RecordWin(a, 1, 3, 1));    // fewer stars
            // Same stars and the same spent: a lower best alone does not replace the record.
            Assert.False(ProgressStore.RecordWin(a, 2, 3, 7));    // same stars, same fire, fewer moves
            // Same stars and a lower spent, 6 against 7, replaces the record even though best
            // rises from 9 to 12.
            Assert.True(ProgressStore.RecordWin(a, 2, 12, 6));    // same stars, less fire
            Assert.True(ProgressStore.RecordWin(a, 3, 15, 9));    // more stars, even with more fire
            var p = ProgressStore.Get(a);
            Assert.Equal((3, 15, 9), (p.stars, p.best, p.spent));

            // A fresh prefs file knows nothing; the saved one still holds the record.
            FreshPrefs();
            Assert.Null(ProgressStore.Get(a));
            // Pointing the variable back at the first file brings its record back.
            Environment.SetEnvironmentVariable("UNITY_PLAYERPREFS", file);
            Assert.Equal(3, ProgressStore.Get(a)?.stars);
        }

        [Fact]
        public void Get_TreatsInvalidOrBrokenRecordsAsNotPlayed()
        {
            FreshPrefs();
            // Stars of 0 or 4, a negative best or spent, and malformed JSON each make Get return
            // null.
            foreach (var raw in new[]
            {
                "{\"stars\":0,\"best\":3,\"spent\":2}", "{\"stars\":4,\"best\":3,\"spent\":2}",
                "{\"stars\":2,\"best\":-1,\"spent\":2}", "{\"stars\":2,\"best\":3,\"spent\":-2}", "{not json",
            })
            {
                // Writes straight under the level's progress key, skipping RecordWin's checks.
                PlayerPrefs.SetString("solnorel2.progress.a", raw);
                Assert.Null(ProgressStore.Get("a"));
            }
            // A broken record never blocks a new win.
            Assert.True(ProgressStore.RecordWin(Level("a"), 1, 5, 5));
            Assert.Equal(1, ProgressStore.Get("a").stars);
        }

        [Fact]
        public void CanPlay_UnlocksNightsInOrder()
        {
            FreshPrefs();
            var campaign = ScriptableObject.CreateInstance<Campaign>();
            campaign.levels.AddRange(new[] {Level("a"), Level("b"), Level("c")});
            // Collects whether each of the three nights can be played.
            bool[] Open() => new[] {0, 1, 2}.Select(i => ProgressStore.CanPlay(campaign, i)).ToArray();

            Assert.Equal(new[] {true, false, false}, Open());
            // Winning the third night leaves the second locked, because each night waits on the
            // one before it.
            ProgressStore.RecordWin(campaign.levels[2], 3, 1, 1);             // a later win skips nothing
            Assert.Equal(new[] {true, false, false}, Open());
            ProgressStore.RecordWin(campaign.levels[0], 1, 1, 1);
            Assert.Equal(new[] {true, true, false}, Open());
            ProgressStore.RecordWin(campaign.levels[1], 1, 1, 1);
            Assert.Equal(new[] {true, true, true}, Open());
            // An index past the last level, or a null campaign, is never playable.
            Assert.False(ProgressStore.CanPlay(campaign, 3));
            Assert.False(ProgressStore.CanPlay(null, 0));
        }
    }
}
