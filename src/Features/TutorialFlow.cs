using System;
using Solnorel.PerspectiveLevels.ArtistUI;
using UnityEngine;

namespace Solnorel.Features
{
    /// <summary>Учебные ночи — отдельные сцены в папке Tutorial. «Новая игра» ведёт в первую из них,
    /// пока обучение не пройдено, а затем — в первую ночь перспективных уровней.</summary>
    public static class TutorialFlow
    {
        public const string Root = "Assets/Solnorel/Tutorial";
        public const string FirstNight = "Assets/Solnorel/PerspectiveLevels/Scenes/Night01_Perspective.unity";
        /// <summary>
        /// Must match the level id of the last tutorial scene, or the tutorial is never counted as
        /// completed.
        /// </summary>
        public const string LastLevelId = "tutorial-02";

        /// <summary>Финальная учебная ночь пройдена.</summary>
        public static bool Completed => ProgressStore.Get(LastLevelId) != null;

        /// <summary>«Новая игра»: до прохождения обучения — первая учебная сцена, после — первая ночь
        /// перспективных уровней.</summary>
        public static string NewGameScene => Completed ? FirstNight : Scenes[0];

        public static readonly string[] Scenes =
        {
            "Assets/Solnorel/Tutorial/Scenes/Tutorial01.unity",
            "Assets/Solnorel/Tutorial/Scenes/Tutorial02.unity",
        };
    }

    /// <summary>Строчка наставника: реплика показывается, когда срабатывает её триггер.</summary>
    [Serializable]
    public class TutorialLine
    {
        public TutorialTrigger trigger;
        [Tooltip("Число для Moves (шаги) и LowFire (проценты).")]
        public int value;
        [TextArea(2, 5)] public string text;
        public PortraitMood mood;
        /// <summary>
        /// Not saved, so a line can be shown again after the level reloads.
        /// </summary>
        [NonSerialized] public bool shown;            // флаг текущей сессии
    }
}
