using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static Solnorel.Tests.Player.PlayerRun;

namespace Solnorel.Tests.Player
{
    public class NightTests
    {
        // Two clicks on the bubble: the whole line, then close; Said: the whole line on screen, then close.
        const string Bubble = "Speech bubble (tutorial)", Close2 = "click Speech bubble (tutorial)\nclick Speech bubble (tutorial)",
            Said = "click Speech bubble (tutorial)\nscreen\nclick Speech bubble (tutorial)\n";

        static string Night(int n) => $"Assets/Solnorel/PerspectiveLevels/Scenes/Night{n:00}_Perspective.unity";

        static string Fire(string screen) => Regex.Match(screen, "text \"(\\d+)%\"").Groups[1].Value;

        // The undo and hint counters: the only texts that are bare numbers.
        static string Counters(string screen) => string.Join(",", Regex.Matches(screen, "text \"(\\d+)\"").Select(m => m.Groups[1].Value));

        [Fact] // Play: hover shows the route's cost, a click walks step by step, the HUD follows, the win panel, the saved stars, Next opens night 2.
        public void Night01_HoverWalkWin_SavesAndNextLoadsNight02()
        {
            var r = PlayerRun.Start("move Node 8\nscreen\nclick Node 1\nwait 0.1\nscreen\nwait 0.5\nscreen\nclick Node 10\nwait 0.8\nclick Node 8\nwait 2\nscreen\nclick Следующая ночь\nwait 1.5\nscreen",
                Won(0), Night(1));
            Shows(r.Screens[0], Night(1), "\"НОЧЬ 1  ·  Первый обход\"", "\"ФОНАРИ  0 / 3\"", "\"−60%\"", "\"100%\"");
            Assert.Equal(("90", "80"), (Fire(r.Screens[1]), Fire(r.Screens[2])));
            Shows(r.Screens[1], "\"ФОНАРИ  0 / 3\"");
            Shows(r.Screens[2], "\"ФОНАРИ  1 / 3\"");
            Assert.Matches("MOVE 4->0, .*\n(.*\n)*.*MOVE 0->1, .*Lamp", r.Out);
            Shows(r.Screens[3], "\"НОЧЬ СПАСЕНА\"", "Осталось огня: 20 из 100", "\"ФОНАРИ  3 / 3\"", "button \"Следующая ночь\" [on]", "button \"Главное меню\" [on]");
            Assert.DoesNotContain("Начать заново", r.Screens[3]);
            Assert.Contains("perspective-night-01\": \"{\\\"stars\\\":3", File.ReadAllText(r.Prefs));
            Shows(r.Screens[4], Night(2), "\"НОЧЬ 2  ·  Газ из-под мостовой\"", "\"ФОНАРИ  0 / 4\"");
        }

        [Fact] // Undo, hint, restart: keys and buttons, three hints then off, undo takes back a whole walk up to five, R restores all; a loss shows ОГОНЬ ПОГАС and its Restart.
        public void Night01_UndoHintRestart_Limits_LossAndRestart()
        {
            const string step = "click Node 5\nwait 0.4\n";
            var r = PlayerRun.Start("key h\nclick Подсказка\nkey h\nkey h\nscreen\nclick Node 1\nwait 0.8\nscreen\nkey z\nwait 0.1\nscreen\n"
                + step + "key u\n" + step + "click Шаг назад\n" + step + "key z\n" + step + "key z\n" + step + "key z\nwait 0.1\nscreen\nkey r\nwait 0.1\nscreen\n"
                + "click Node 16\nwait 1.8\nclick Node 3\nwait 1.2\nclick Node 6\nwait 1.5\nscreen\nclick Начать заново\nwait 0.6\nscreen", Won(0), Night(1));
            Assert.Equal(7, r.Screens.Count);
            Assert.Equal(("5,0", "100"), (Counters(r.Screens[0]), Fire(r.Screens[0])));
            Shows(r.Screens[0], "button \"Подсказка\" [off]", "button \"Шаг назад\" [off]");
            Assert.Equal(3, Count(r.Out, "[audio] Sfx: hint "));
            Assert.Equal(("80", "\"ФОНАРИ  1 / 3\""), (Fire(r.Screens[1]), Regex.Match(r.Screens[1], "\"ФОНАРИ.*\"").Value));
            Assert.Equal(("4,0", "100"), (Counters(r.Screens[2]), Fire(r.Screens[2])));
            Shows(r.Screens[2], "\"ФОНАРИ  0 / 3\"");
            Assert.Equal(("0,0", "90"), (Counters(r.Screens[3]), Fire(r.Screens[3])));
            Shows(r.Screens[3], "button \"Шаг назад\" [off]");
            Assert.Equal(("5,3", "100"), (Counters(r.Screens[4]), Fire(r.Screens[4])));
            Shows(r.Screens[4], "button \"Подсказка\" [on]");
            Shows(r.Screens[5], "\"ОГОНЬ ПОГАС\"", "\"0%\"", "button \"Начать заново\" [on]", "button \"Главное меню\" [on]");
            Assert.DoesNotContain("Следующая ночь", r.Screens[5]);
            Assert.Equal(("5,3", "100"), (Counters(r.Screens[6]), Fire(r.Screens[6])));
            Assert.DoesNotContain("ОГОНЬ ПОГАС", r.Screens[6]);
        }

        [Fact] // Pause: Escape freezes a walk mid-way, clicks do nothing, Resume lets it finish; Settings opens and returns to the pause menu; Main menu loads the menu.
        public void Night01_Pause_FreezesResumesSettingsMainMenu()
        {
            var r = PlayerRun.Start("click Node 1\nwait 0.1\nkey escape\nwait 0.5\nscreen\nclick Node 4\nwait 1\nscreen\nclick Продолжить\nwait 1\nscreen\n"
                + "click Пауза\nwait 0.5\nclick Настройки\nwait 1\nscreen\nkey escape\nwait 1\nscreen\nclick Главное меню\nwait 1.5\nscreen", Won(0), Night(1));
            Assert.Equal(6, r.Screens.Count);
            foreach (var s in r.Screens.Take(2))
            {
                Shows(s, "\"ПАУЗА\"", "button \"Продолжить\" [on]", "button \"Начать заново\" [on]", "button \"Настройки\" [on]", "button \"Главное меню\" [on]", "\"ФОНАРИ  0 / 3\"");
                Assert.Equal("90", Fire(s));
            }
            Assert.Equal(1, Count(r.Out, "POINTER click"));
            Assert.DoesNotContain("ПАУЗА", r.Screens[2]);
            Assert.Equal("80", Fire(r.Screens[2]));
            Shows(r.Screens[2], "\"ФОНАРИ  1 / 3\"");
            Shows(r.Screens[3], "\"НАСТРОЙКИ\"", "button \"Готово\"");
            Assert.DoesNotContain("ПАУЗА", r.Screens[3]);
            Shows(r.Screens[4], "\"ПАУЗА\"", "button \"Продолжить\" [on]");
            Assert.DoesNotContain("НАСТРОЙКИ", r.Screens[4]);
            Assert.StartsWith("scene: Assets/Solnorel/MainMenu/Scenes/MainMenu.unity", r.Screens[5]);
        }

        [Fact] // Tutorial: New Game opens Tutorial01 with the mentor's line; a click completes, the next closes; lines on their triggers;
               // the win leads to Tutorial02, whose win saves tutorial-02 and leads to Night01; New Game then opens night 1.
        public void Tutorial_LinesOnTriggers_WinsLeadToNight01()
        {
            var r = PlayerRun.Start($"click Новая игра\nwait 1.2\nscreen\nclick {Bubble}\nscreen\nclick {Bubble}\nwait 0.3\nscreen\n{Close2}\n{Close2}\n"
                + $"move Node 2\nwait 0.1\n{Said}key h\nwait 0.1\n{Said}click Node 0\nwait 0.5\n{Said}{Said}key z\nwait 0.1\n{Said}"
                + "click Node 0\nwait 0.5\nclick Node 11\nwait 1\nclick Node 4\nwait 2.5\nscreen\nclick Следующая ночь\nwait 2\nscreen");
            var said = new[] {"\"Добрый вечер, ученик!", "Добрый вечер, ученик! Сегодня я покажу тебе ремесло фонарщика.\"", "\"Наведи", "Это лужа.",
                "Видишь светлую дорожку?", "Вот так. Шаг по мостовой", "Горит! Зажги все фонари", "Ход отменён, огонь вернулся.", "Все фонари горят! Славная работа."};
            Assert.Equal(said.Length + 1, r.Screens.Count);
            Shows(r.Screens[0], "scene: Assets/Solnorel/Tutorial/Scenes/Tutorial01.unity", "\"ОБУЧЕНИЕ 1  ·  Первые фонари\"");
            for (int i = 0; i < said.Length; i++) Assert.Contains(said[i], r.Screens[i]);
            Assert.False(r.Screens[0].Contains("щёлкни") || r.Screens[0].Contains("ремесло фонарщика.\""), r.Screens[0]);
            Assert.Contains("\"щёлкни — дальше ▸\"", r.Screens[1]);
            Assert.DoesNotContain("ремесло фонарщика.\"", r.Screens[2]);
            Shows(r.Screens[8], "\"НОЧЬ СПАСЕНА\"", "\"ФОНАРИ  3 / 3\"");
            Shows(r.Screens[9], "scene: Assets/Solnorel/Tutorial/Scenes/Tutorial02.unity", "\"ОБУЧЕНИЕ 2  ·  Газовый колодец\"", "Этот квартал длиннее");

            r = PlayerRun.Start("click Node 0\nwait 0.7\nclick Node 8\nwait 1.3\nclick Node 5\nwait 1\nclick Node 17\nwait 2\nscreen\nclick Следующая ночь\nwait 1.5\nscreen",
                Won(0, "", "tutorial-01"), "Assets/Solnorel/Tutorial/Scenes/Tutorial02.unity");
            Assert.Contains("MOVE 7->8, flame=80", r.Out);
            Shows(r.Screens[0], "\"НОЧЬ СПАСЕНА\"", "Отлично! Ты готов к настоящим ночам.");
            Assert.Contains("\"solnorel2.progress.tutorial-02\"", File.ReadAllText(r.Prefs));
            Shows(r.Screens[1], Night(1), "\"НОЧЬ 1  ·  Первый обход\"");

            r = PlayerRun.Start("click Новая игра\nwait 2\nscreen", r.Prefs);
            Shows(r.Screens[0], Night(1), "\"НОЧЬ 1  ·  Первый обход\"");
        }

        [Fact] // Mechanic tips: Night07 tells of the key, then the gate; the gate stays shut until the key; a tip clicked away stays away after R
               // and in later nights (Night08 tells only of the bridge, the brazier and the storm lamp, with the numbers of its rules).
        public void MechanicTips_ShownOnce_RememberedAfterRestartAndInLaterNights()
        {
            var r = PlayerRun.Start($"screen\nclick Node 2\n{Close2}\nclick {Bubble}\nscreen\nclick Node 10\nwait 1\nclick Node 2\nwait 1.3\nscreen\nkey r\nwait 0.7\nscreen\n{Close2}\nkey r\nwait 0.5\nscreen",
                Won(7), Night(7));
            Shows(r.Screens[0], "\"НОЧЬ 7  ·  Ключ смотрителя\"", "\"В этом квартале есть ключ.");
            Assert.Matches("POINTER click node=2\n(.*\n)*\\[audio\\] Sfx: deny", r.Out);
            Shows(r.Screens[1], "\"Видишь закрытые ворота?", "\"щёлкни, чтобы закрыть ▸\"");
            Assert.Matches("events=Street, Key\n(.*\n)*.*MOVE 6->2, .*Gate", r.Out);
            Assert.Equal("65", Fire(r.Screens[2]));
            Assert.Contains("\"Видишь закрытые ворота?", r.Screens[3]);
            Assert.DoesNotContain("В этом квартале", r.Screens[3]);
            Assert.Equal("100", Fire(r.Screens[4]));
            Assert.DoesNotContain("ворота", r.Screens[4]);

            r = PlayerRun.Start($"screen\n{Close2}\nclick {Bubble}\nscreen\n{Close2}\nscreen\nclick {Bubble}\nscreen", r.Prefs, Night(8));
            Shows(r.Screens[0], "\"Впереди разводной мост.", "\"≥45%\"");
            Shows(r.Screens[1], "\"Эта жаровня вернёт до 50% огня.", "\"щёлкни — дальше ▸\"");
            Shows(r.Screens[2], "хотя бы 45% огня.", "\"щёлкни, чтобы закрыть ▸\"");
            Assert.DoesNotContain("щёлкни", r.Screens[3]);
        }

        [Fact] // Sound at the settings' volumes (master, effects ½): rain and night music, steps, the brazier's gain, the raised bridge, a lamp,
               // the HUD click, the mentor's voice, then the menu's music.
        public void Sound_FollowsEventsAtSettingsVolumes()
        {
            var r = PlayerRun.Start("click Node 19\nwait 1\nclick Node 5\nwait 1.5\nscreen\nclick Пауза\nwait 0.5\nclick Главное меню\nwait 1.5",
                Won(7, ",\"phon.settings.master\":0.5,\"phon.settings.sfx\":0.5,\"phon.settings.music\":0.4"), Night(8));
            Assert.Contains("MOVE 18->19, flame=100, lit=0, events=Street, Brazier", r.Out);
            Assert.Contains("MOVE 13->10, flame=88, lit=0, events=Street, BridgeRaised", r.Out);
            Shows(r.Screens[0], "\"82%\"", "\"ФОНАРИ  1 / 5\"");
            Assert.Matches(@"\[audio\] Rain: rain vol=0\.16 loop\n(.*\n)*\[audio\] Music.*: nightMusic .*loop", r.Out);
            foreach (var line in new[] {"Sfx: step vol=0.16", "Sfx: step2 vol=0.16", "Sfx: brazier vol=0.20", "Sfx: bridge vol=0.20", "Sfx: lampLit vol=0.20", "Sfx: click vol=0.20", "Speech bubble (tutorial): speech vol=0.09"})
                Assert.Contains("[audio] " + line + "\n", r.Out);
            Assert.Matches(@"Sfx: click .*\n(.*\n)*\[audio\] Music.*: menuMusic .*loop", r.Out);
        }

        [Fact] // Issue 6: -artist-ui-check, from Night01 with the tutorial won, plays three nights, writes passed.txt and exits 0.
        public void ArtistUiCheck_Passes()
        {
            var dir = Temp("artist-ui");
            var r = PlayerRun.Start("wait 600", Won(0), Night(1), "-artist-ui-check", dir);
            Assert.True(r.Code == 0 && File.Exists(Path.Combine(dir, "passed.txt")), r.Err);
        }

        [Fact] // Issue 9: -portrait-check, from Night01 with the tutorial won, waits for the win panel on night 2, reaches night 3, writes passed.txt and exits 0.
        public void PortraitCheck_Passes()
        {
            var dir = Temp("portrait");
            var r = PlayerRun.Start("wait 600", Won(0), Night(1), "-portrait-check", dir);
            Assert.True(r.Code == 0 && File.Exists(Path.Combine(dir, "passed.txt")), r.Err);
        }

        [Fact] // Issue 6: -ink-audit on Night01 played to its win writes the playthrough log, the state JSON and a blank 1920×1080 win PNG.
        public void InkAudit_WritesLogStateAndWinScreenshot()
        {
            var dir = Temp("ink-audit");
            PlayerRun.Start("click Node 1\nwait 0.8\nclick Node 10\nwait 0.8\nclick Node 8\nwait 2", Won(0), Night(1), "-ink-audit", dir);
            var log = File.ReadAllText(Path.Combine(dir, "playthrough.log"));
            Assert.Matches("LEVEL 1: torch=100, lamps=3, nodes=17, fog=True\n(.*\n)*.*POINTER click node=1\n(.*\n)*.*FINISHED Won: moves=8, flame=20, lamps=3/3", log);
            var state = File.ReadAllText(Path.Combine(dir, "Night01_state.json"));
            Assert.Matches("\"status\": \"Won\"", state);
            Assert.Matches("\"visited\": \\[\\s*4,\\s*0,\\s*1,\\s*5,\\s*10,\\s*11,\\s*12,\\s*7,\\s*8\\s*\\]", state);
            var png = File.ReadAllBytes(Path.Combine(dir, "Night01_Won.png"));
            Assert.Equal((0x89, "PNG", 1920, 1080), (png[0], System.Text.Encoding.ASCII.GetString(png, 1, 3), png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19], png[20] << 24 | png[21] << 16 | png[22] << 8 | png[23]));
        }
    }
}
