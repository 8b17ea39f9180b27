using System.IO;
using System.Linq;
using Xunit;
using static Solnorel.Tests.Player.PlayerRun;

namespace Solnorel.Tests.Player
{
    public class MenuTests
    {
        const string Menu = "scene: Assets/Solnorel/MainMenu/Scenes/MainMenu.unity", Tip = "\"Громкость, музыка и режим экрана\"";

        [Fact] // Start: four buttons, New Game selected, arrows wrap round, a tooltip after a moment, music and rain.
        public void Start_ShowsFourButtons_ArrowsWrap_TooltipAfterDelay_MusicAndRain()
        {
            var r = PlayerRun.Start("screen\nkey up\nscreen\nkey down\nkey down\nscreen\nmove Настройки\nscreen\nwait 1\nscreen");
            Assert.Equal(5, r.Screens.Count);
            Assert.StartsWith(Menu, r.Screens[0]);
            Assert.Equal(4, Count(r.Screens[0], "button \""));
            Shows(r.Screens[0], "\"Новая игра\" [on]", "\"Выбрать уровень\" [on]", "\"Настройки\" [on]", "\"Выход\" [on]");
            Assert.Equal(new[] {"Новая игра", "Выход", "Выбрать уровень"}, r.Screens.Take(3).Select(Selected));
            Assert.DoesNotContain(Tip, r.Screens[3]);
            Assert.Contains(Tip, r.Screens[4]);
            Assert.Matches(@"\[audio\] .*: rain .*loop", r.Out);
            Assert.Matches(@"\[audio\] Music.*: menuMusic .*loop", r.Out);
        }

        [Fact] // Level selection: locked cards and the hint before the tutorial, Night 1 open after it, Back and Escape close.
        public void LevelSelection_StatusFromProgress_OpenNightLoads_BackAndEscapeClose()
        {
            var r = PlayerRun.Start("click Выбрать уровень\nwait 1\nscreen\nclick Назад\nwait 1\nscreen\nclick Выбрать уровень\nwait 1\nkey escape\nwait 1\nscreen");
            Assert.Equal((8, 0, 8), (Count(r.Screens[0], "text \"Закрыт\""), Count(r.Screens[0], "Доступен"), Count(r.Screens[0], "\" [off]")));
            Assert.Contains("text \"Пройдите обучение,", r.Screens[0]);
            Assert.Equal(3, r.Screens.Count);
            Assert.All(r.Screens.Skip(1), s => Assert.True(s.Contains("button \"Новая игра\" [on]") && !s.Contains("Назад"), s));

            r = PlayerRun.Start("click Выбрать уровень\nwait 1\nscreen\nclick 1. Первый обход\nwait 2\nscreen", Won(0));
            Assert.Equal((7, 1), (Count(r.Screens[0], "text \"Закрыт\""), Count(r.Screens[0], "text \"Доступен\"")));
            Assert.Contains("button \"1. Первый обход\" [on]", r.Screens[0]);
            Shows(r.Screens[1], "scene: Assets/Solnorel/PerspectiveLevels/Scenes/Night01_Perspective.unity", "НОЧЬ 1");
        }

        [Fact] // Settings: a volume click shows and keeps its percent, ‹ › cycle mode and size, Apply sets Screen and saves, Готово/Escape close.
        public void Settings_VolumeKept_ScreenAppliedAndSaved_PanelCloses()
        {
            var r = PlayerRun.Start("click Настройки\nwait 1\nscreen\nclick Музыка slider\nclick 1280 425\nclick 910 361\nscreen\nclick Применить экран\nclick Готово\nwait 1\nscreen");
            Shows(r.Screens[0], "\"70%\"", "\"Окно без рамки\"", "\"1920 × 1080\"");
            Assert.DoesNotContain("Новая игра", r.Screens[0]);
            Shows(r.Screens[1], "\"50%\"", "\"Окно\"", "\"1680 × 1050\"");
            Shows(r.Screens[2], "text \"Фонарщик\" @840,", "button \"Новая игра\" [on]");
            Assert.DoesNotContain("НАСТРОЙКИ", r.Screens[2]);

            r = PlayerRun.Start("screen\nclick Настройки\nwait 1\nscreen\nkey escape\nwait 1\nscreen", r.Prefs);
            Assert.Contains("text \"Фонарщик\" @840,", r.Screens[0]);
            Shows(r.Screens[1], "\"50%\"", "\"Окно\"", "\"1680 × 1050\"");
            Assert.Contains("button \"Новая игра\" [on]", r.Screens[2]);
            Assert.DoesNotContain("НАСТРОЙКИ", r.Screens[2]);
        }

        [Fact] // Quit: Выход ends the player at once with exit code 0.
        public void Quit_EndsWithCodeZero()
        {
            var r = PlayerRun.Start("click Выход\nwait 1\nscreen");
            Assert.Equal((0, 0), (r.Code, r.Screens.Count));
        }

        [Fact] // New Game: with the tutorial unfinished, the first tutorial night opens.
        public void NewGame_LoadsTutorial01()
        {
            var r = PlayerRun.Start("click Новая игра\nwait 3\nscreen");
            Shows(r.Screens[0], "scene: Assets/Solnorel/Tutorial/Scenes/Tutorial01.unity", "ОБУЧЕНИЕ 1");
        }

        [Fact] // Issue 6: -menu-check runs through the player, writes passed.txt and exits 0.
        public void MenuCheck_Passes()
        {
            var dir = Temp("menu-check");
            var r = PlayerRun.Start("wait 600", null, "-menu-check", dir);
            Assert.True(r.Code == 0 && File.Exists(Path.Combine(dir, "passed.txt")), r.Err);
        }
    }
}
