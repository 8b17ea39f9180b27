using System.Linq;
using UnityEngine;
using Xunit;
using static Solnorel.Tests.Player.PlayerRun;

namespace Solnorel.Tests.Player
{
    // Issue 5: the classic Prototype scene through the player. Night 1 (map "L..L / P.#. / ..L.", torch 11, optimum 7)
    // is won by clicking its three lamps in turn and lost by walking the bottom row to and fro.
    public class PrototypeTests
    {
        const string Scene = "Assets/Solnorel/Prototype/Scenes/Prototype.unity", Night1 = "НОЧЬ 1 ИЗ 8 · ИСЛИНГТОН", Night2 = "НОЧЬ 2 ИЗ 8 · КЛЕРКЕНУЭЛЛ",
            Win = "click Cell 0,0 'L'\nwait 1.5\nclick Cell 3,0 'L'\nwait 2.5\nclick Cell 2,2 'L'\n",
            Won1 = "{\"solnorel2.progress.classic-01\":\"{\\\"stars\\\":3,\\\"best\\\":7,\\\"spent\\\":7}\"}";

        static PlayerRun Run(string script, string prefs = null) => PlayerRun.Start(script, prefs, Scene);

        // The first [audio] line printed after the n-th screen.
        static string AudioAfter(PlayerRun r, int n)
        {
            int at = -1;
            for (int k = 0; k <= n; k++) at = r.Out.IndexOf("scene: ", at + 1);
            return r.Out[at..].Split('\n').First(l => l.StartsWith("[audio]"));
        }

        [Fact] // Journal: title, tagline, the eight nights in order with number, title, district and status; a locked night refuses; a saved win shows best moves and fire and «ПРОДОЛЖИТЬ: НОЧЬ 2».
        public void Journal_ListsNights_LockedRefuses_SavedWinShowsBestAndContinue()
        {
            var campaign = Resources.Load<Campaign>("Campaigns/Classic");
            var r = Run("screen\nclick 02\nwait 1\nscreen\nclick НАЧАТЬ ОБХОД\nwait 1\nscreen");
            var s = r.Screens[0];
            Assert.StartsWith("scene: " + Scene, s);
            Shows(s, "text \"Фонарщик: журнал обходов\"", "text \"Лондон, 1868. Каждый шаг стоит огня", "button \"НАЧАТЬ ОБХОД\" [on]", "button \"01\" [on]");
            Assert.Equal(8, campaign.Count);
            var at = campaign.levels.Select(l => new[] {$"button \"{l.number:00}\"", $"text \"{l.title}\"", $"text \"{l.district}\""}.Select(t => s.IndexOf(t)).ToArray()).ToArray();
            Assert.All(at, a => Assert.True(a.All(i => i >= 0), s));
            Assert.Equal(at.Select(a => a[0]).OrderBy(i => i), at.Select(a => a[0]));
            Assert.Equal((1, 7, 7), (Count(s, "text \"не пройдено\""), Count(s, "text \"заперто\""), Count(s, "\" [off]")));
            Assert.Equal(s, r.Screens[1]);
            Assert.Contains(Night1, r.Screens[2]);

            r = Run("screen\nclick ПРОДОЛЖИТЬ: НОЧЬ 2\nwait 1\nscreen", NewPrefs(Won1));
            Shows(r.Screens[0], "text \"лучший: 7 шаг. · потрачено 7\"", "button \"ПРОДОЛЖИТЬ: НОЧЬ 2\" [on]", "button \"02\" [on]");
            Assert.Equal((1, 6), (Count(r.Screens[0], "text \"не пройдено\""), Count(r.Screens[0], "text \"заперто\"")));
            Assert.Contains(Night2, r.Screens[1]);
        }

        [Fact] // Play night 1: hover shows the cost bubble, a click walks, torch and lamps panels follow; a win shows the card (Next, Retry, Journal),
               // NightFlow starts night 2 and the journal keeps the win; a loss shows Retry, Undo and Journal, then the night restarts.
        public void PlayNight_HoverWalkPanels_WinCardThenNextNight_LossCardThenRestart()
        {
            var r = Run("click НАЧАТЬ ОБХОД\nwait 1\nmove Cell 3,0 'L'\nwait 0.5\nscreen\nclick Cell 0,0 'L'\nwait 1.5\nscreen\nclick Cell 3,0 'L'\nwait 2.5\nclick Cell 2,2 'L'\nwait 3.5\nscreen\nwait 2.5\nscreen\nclick Ночной журнал\nwait 1\nscreen");
            Shows(r.Screens[0], Night1, "text \"3\" @", "text \"11\" @", "text \"/ 11\"", "text \"0/3\"", "ФОНАРИ 0/3", "ОПТИМУМ 7");
            Shows(r.Screens[1], "text \"10\" @", "text \"1/3\"", "ФОНАРИ 1/3", "button \"Шаг назад\" [on]");
            Assert.DoesNotContain("text \"3\" @", r.Screens[1]);
            Assert.DoesNotContain("ОБХОД ЗАВЕРШЁН", r.Screens[1]);
            var card = r.Screens[2];
            Shows(card, Night1, "text \"ОБХОД ЗАВЕРШЁН\"", "button \"Следующая ночь\" [on]", "button \"Переиграть\" [on]", "button \"В журнал\" [on]", "ФОНАРИ 3/3");
            Assert.Matches("text \"3/3\" @\\d+,(\\d+)\n(text \"7\" @\\d+,\\1\n){3}", card);
            Assert.DoesNotContain("Вернуть шаг", card);
            Assert.Matches(@"\[audio\] Sfx: win", r.Out);
            Shows(r.Screens[3], Night2, "ФОНАРИ 0/3");
            Assert.DoesNotContain("ОБХОД ЗАВЕРШЁН", r.Screens[3]);
            Shows(r.Screens[4], "text \"лучший: 7 шаг. · потрачено 7\"", "button \"ПРОДОЛЖИТЬ: НОЧЬ 2\" [on]");

            r = Run("click НАЧАТЬ ОБХОД\nwait 1\nclick Cell 3,2 '.'\nwait 2\nclick Cell 0,2 '.'\nwait 2\nclick Cell 3,2 '.'\nwait 2\nclick Cell 0,2 '.'\nwait 4.1\nscreen\nwait 2\nscreen");
            Shows(r.Screens[0], "text \"ОБХОД ПРЕРВАН\"", "text \"Факел погас\"", "button \"Вернуть шаг\" [on]", "button \"В журнал\" [on]", "text \"0\" @");
            Assert.Equal(2, Count(r.Screens[0], "button \"Новый факел\" [on]"));
            Assert.DoesNotContain("Следующая ночь", r.Screens[0]);
            Shows(r.Screens[1], Night1, "text \"11\" @", "ФОНАРИ 0/3", "button \"Шаг назад\" [off]");
            Assert.DoesNotContain("ОБХОД ПРЕРВАН", r.Screens[1]);
        }

        [Fact] // Keys: U and Z undo a walk, H hints, R restarts, M mutes (the refused locked night's deny plays at vol 0), N goes on after a win, a digit opens an unlocked night.
        public void Keys_UndoHintRestartMute_DigitsAndNext()
        {
            var r = Run("click НАЧАТЬ ОБХОД\nwait 1\nclick Cell 0,0 'L'\nwait 1.5\nkey u\nwait 0.5\nscreen\nclick Cell 0,0 'L'\nwait 1.5\nkey z\nwait 0.5\nscreen\nkey h\nwait 0.5\nscreen\n" +
                "key r\nwait 0.5\nscreen\nkey m\nwait 0.2\nkey 2\nwait 0.5\nscreen\n" + Win + "wait 3\nkey n\nwait 0.5\nscreen\nkey 1\nwait 0.5\nscreen");
            Assert.All(r.Screens.Take(2), s => Shows(s, "ФОНАРИ 0/3", "button \"Шаг назад\" [off]", "text \"11\" @"));
            Shows(r.Screens[2], "text \"подсказок: 1\"", "text \"9\" @");
            Shows(r.Screens[3], "text \"подсказок: 0\"", "text \"11\" @");
            Shows(r.Screens[4], Night1);
            Assert.Equal("[audio] Sfx: deny vol=0.00", AudioAfter(r, 3));
            Shows(r.Screens[5], Night2);
            Shows(r.Screens[6], Night1);
        }

        [Fact] // Panel buttons do the same: Шаг назад, Подсказка, Новый факел, ЗВУК (the next click sounds at vol 0), an open night tab, a locked tab refuses, Ночной журнал.
        public void PanelButtonsAndNightTabs()
        {
            var r = Run("click 01\nwait 1\nclick Cell 0,0 'L'\nwait 1.5\nclick Шаг назад\nwait 0.5\nscreen\nclick Подсказка\nwait 0.5\nscreen\nclick Новый факел\nwait 0.5\nscreen\n" +
                "click ЗВУК\nwait 0.5\nclick 2\nwait 1\nclick 3\nwait 0.5\nscreen\nclick Ночной журнал\nwait 1\nscreen", NewPrefs(Won1));
            Shows(r.Screens[0], Night1, "ФОНАРИ 0/3", "button \"Шаг назад\" [off]", "text \"11\" @", "button \"2\" [on]", "button \"3\" [off]");
            Shows(r.Screens[1], "text \"подсказок: 1\"", "text \"9\" @");
            Shows(r.Screens[2], "text \"подсказок: 0\"", "text \"11\" @");
            Shows(r.Screens[3], Night2);
            Assert.Equal("[audio] Natural UI recordings: click vol=0.00", AudioAfter(r, 2));
            Shows(r.Screens[4], "text \"НОЧНОЙ ЖУРНАЛ\"", "button \"ПРОДОЛЖИТЬ: НОЧЬ 2\" [on]");
            Assert.DoesNotContain(Night2, r.Screens[4]);
        }
    }
}
