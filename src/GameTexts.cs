/*
 * Holds the player-facing text as serialized string fields on an asset, grouped under inspector
 * headers, plus a static Format helper that fills `{key}` tokens. Callers read a field and pass it
 * through Format with key/value pairs for the tokens that template uses. The field initializers
 * are only defaults for a newly created asset; once saved, the values stored in the asset replace
 * them.
 */
using UnityEngine;

namespace Solnorel
{
    /// <summary>
    /// Every string the player reads on screen. A ScriptableObject rather than
    /// constants in C#: the night journal is part of the campaign, so a designer
    /// should be able to reword it in the inspector without opening the code.
    ///
    /// Inline tags use Unity Rich Text. `{tokens}` are filled at runtime.
    /// </summary>
    [CreateAssetMenu(fileName = "GameTexts", menuName = "Фонарщик/Тексты", order = 3)]
    public class GameTexts : ScriptableObject
    {
        /// <summary>
        /// Header only adds a label in the inspector; it does not change how the fields below are
        /// serialized.
        /// </summary>
        [Header("Журнал (титульный экран)")]
        public string titleKicker = "ЛОНДОН · 1868 · НОЧНАЯ СМЕНА";
        public string playFirst = "Начать обход";
        /// <summary>
        /// The `{n}` token stays in the text literally unless the caller passes an "n" pair to
        /// Format.
        /// </summary>
        public string playContinue = "Продолжить: ночь {n}";
        public string playAgain = "Переиграть ночи";
        public string journalKicker = "НОЧНОЙ ЖУРНАЛ";
        public string journalTitle = "Восемь кварталов";
        public string locked = "заперто";
        public string notPlayed = "не пройдено";
        public string bestFormat = "лучший: {moves} шаг. · потрачено {cost}";
        public string rulesTitle = "Как работает факел";
        /// <summary>
        /// TextArea shows a multi-line edit box of 3 to 8 lines; the embedded "\n" breaks are kept
        /// as line breaks on screen.
        /// </summary>
        [TextArea(3, 8)]
        public string rulesBody =
            "Каждый шаг по мостовой стоит 1 огня, лужа — 2.\n" +
            "Зажгите все фонари района, пока факел не погас.\n" +
            "Большой рожок и газовый колодец возвращают огонь — один раз.\n" +
            "Разводной мост поднимается за спиной: пройти по нему можно лишь однажды.";

        [Header("Шапка ночи")]
        public string nightKicker = "НОЧЬ {n} ИЗ {total} · {district}";
        public string boardCaption = "{district} · план квартала, 1868";

        [Header("Нижняя строка поля")]
        public string footerLamps = "ФОНАРИ";
        public string footerOptimum = "ОПТИМУМ";
        public string footerSlack = "ЗАПАС";
        public string firstMoveTip = "кликните по подсвеченной клетке — фонарщик сделает шаг";
        public string controlsTip = "соседняя клетка — шаг · дальняя — путь до неё · H — подсказка · U — отмена · R — заново";

        [Header("Панель факела")]
        public string torchKicker = "ФАКЕЛ ФОНАРЩИКА";
        public string torchDying = "ПЛАМЯ НА ИСХОДЕ";
        public string lampsKicker = "ФОНАРИ РАЙОНА";
        public string chipMoves = "ШАГИ";
        public string chipOptimum = "ОПТИМУМ";
        public string chipSpent = "ПОТРАЧЕНО";

        [Header("Кнопки")]
        public string btnHint = "Подсказка";
        public string btnHintCost = "−{cost} огня";
        public string btnUndo = "Шаг назад";
        public string btnRestart = "Новый факел";
        public string btnJournal = "Ночной журнал";

        [Header("Памятка")]
        public string memoKicker = "ПАМЯТКА ОБХОДЧИКА";
        /// <summary>
        /// Format replaces only brace tokens, so the Rich Text `&lt;b&gt;` tags pass through
        /// unchanged for the UI to render.
        /// </summary>
        public string memoPuddle = "Лужа гасит факел вдвое: <b>−{cost}</b>";
        public string memoVent = "Газовый колодец: <b>+{gain}</b>, один раз";
        public string memoGrand = "Большой рожок: <b>+{gain}</b> и много света";
        public string memoBridge = "Разводной мост: один проход";
        public string memoFooter = "{district} · ночь {n}";
        public string memoHints = "подсказок: {count}";

        [Header("Всплывающие подписи")]
        public string floatLamp = "фонарь зажжён";
        public string floatGrand = "+{gain} огня";
        public string floatVent = "+{gain} газа";
        public string floatBridge = "мост поднят";

        [Header("Итог ночи")]
        public string resultKickerWon = "ОБХОД ЗАВЕРШЁН";
        public string resultKickerLost = "ОБХОД ПРЕРВАН";
        public string resultTitlePerfect = "Идеальный маршрут";
        public string resultTitleWon = "Район освещён";
        public string resultTitleLost = "Факел погас";
        [TextArea(2, 4)]
        public string resultBodyPerfect = "Ни одного лишнего шага по кварталу {district}. Так ходят только те, кто знает каждую плиту наизусть.";
        [TextArea(2, 4)]
        public string resultBodyWon = "Все фонари района {district} горят. Ночь отступила — но огонь можно было беречь лучше.";
        [TextArea(2, 4)]
        public string resultBodyLost = "Тьма забрала квартал обратно: {left} из {total} фонарей остались холодными. Возьмите новый факел и попробуйте иной путь.";
        public string resultFinal = "Все восемь кварталов горят. Лондон пережил эту ночь.";
        public string statLamps = "ФОНАРИ";
        public string statMoves = "ШАГИ";
        public string statSpent = "ПОТРАЧЕНО";
        public string statOptimum = "ОПТИМУМ";
        public string statFlame = "ОГОНЬ";
        public string btnNext = "Следующая ночь";
        public string btnRetry = "Переиграть";
        public string btnNewTorch = "Новый факел";
        public string btnUndoStep = "Вернуть шаг";
        public string btnToJournal = "В журнал";

        /// <summary>Fills `{key}` tokens. No locale library is needed —
        /// localizing is editing the asset, which is the point.</summary>
        public static string Format(string template, params object[] keyValues)
        {
            // A null or empty template yields an empty string, never null.
            if (string.IsNullOrEmpty(template)) return string.Empty;
            var text = template;
            // Arguments are read as alternating key and value, so a trailing key without a value
            // is ignored. Example: Format("НОЧЬ {n} ИЗ {total}", "n", 3, "total", 8) gives "НОЧЬ 3
            // ИЗ 8". Passing an explicit null array throws on Length.
            for (var i = 0; i + 1 < keyValues.Length; i += 2)
                text = text.Replace("{" + keyValues[i] + "}", (keyValues[i + 1] ?? string.Empty).ToString());
            return text;
        }
    }
}
