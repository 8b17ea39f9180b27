/*
 * Shared enumerations for the feature code: an audio channel selector, the conditions that can
 * fire a tutorial line, and a set of mechanic tips. The tooltips of Moves and LowFire refer to a
 * Value setting, read as a step count and as a fire percentage.
 */
using UnityEngine;

namespace Solnorel.Features
{
    public enum AudioChannel { Music, Sfx }

    public enum TutorialTrigger
    {
        [Tooltip("Сразу при начале ночи")]
        LevelStart,
        [Tooltip("После того как закрыта предыдущая реплика")]
        AfterPrevious,
        [Tooltip("После первого шага")]
        FirstStep,
        [Tooltip("Когда сделано Value шагов")]
        Moves,
        [Tooltip("Зажжён первый фонарь")]
        LampLit,
        [Tooltip("Шаг по луже")]
        Splash,
        [Tooltip("Использован газовый колодец")]
        Vent,
        [Tooltip("Курсор наведён на лужу")]
        HoverPuddle,
        [Tooltip("Взята подсказка")]
        HintUsed,
        [Tooltip("Отменён ход")]
        Undo,
        [Tooltip("Огня осталось меньше Value %")]
        LowFire,
        [Tooltip("Ночь пройдена")]
        Won,
        [Tooltip("Огонь погас")]
        Lost
    }

    public enum MechanicTip { Bridge, Key, Gate, Brazier, Storm }
}
