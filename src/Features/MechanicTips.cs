/*
 * Holds an editable text for each mechanic tip and returns the text for a given tip, with fire
 * placeholders filled in from the game rules.
 */
using UnityEngine;

namespace Solnorel.Features
{
    /// <summary>Тексты подсказок механик. Ассет лежит в Resources/MechanicTips; метки {gain} и {threshold}
    /// заменяются числами огня из GameRulesConfig.</summary>
    [CreateAssetMenu(menuName = "Фонарщик/Обучение/Подсказки механик", fileName = "MechanicTips")]
    public sealed class MechanicTips : ScriptableObject
    {
        [TextArea(2, 5)] public string bridge = "Впереди разводной мост. Как только я сойду с него, мост поднимется — назад уже не пройти. Сначала прикинем маршрут!";
        [TextArea(2, 5)] public string gate = "Видишь закрытые ворота? Без ключа нам не пройти. Сначала найдём ключ, а потом сможем ходить через ворота в обе стороны.";
        [TextArea(2, 5)] public string key = "В этом квартале есть ключ. Дойди до него, и я его подберу. Один ключ открывает все ворота этой ночи и не расходуется.";
        /// <summary>
        /// In TextFor, {gain} becomes rules.Fire(rules.brazierGain).
        /// </summary>
        [TextArea(2, 5)] public string brazier = "Эта жаровня вернёт до {gain} огня. Подойдём к ней, когда факел ослабеет: каждой жаровней можно воспользоваться лишь раз за попытку.";
        /// <summary>
        /// In TextFor, {threshold} becomes rules.Fire(rules.StormFire).
        /// </summary>
        [TextArea(2, 5)] public string storm = "Этот фонарь не боится ветра, но зажечь его труднее. После шага к нему должно остаться хотя бы {threshold} огня. Учти расход на дорогу!";

        /// <summary>
        /// A text that is null in the asset becomes empty, and so does any enum value without a
        /// case; MechanicGuide skips tips whose result is blank. Both placeholders are replaced in
        /// every text, so a text may contain either one.
        /// </summary>
        public string TextFor(MechanicTip tip, GameRulesConfig rules)
        {
            string text;
            switch (tip)
            {
                case MechanicTip.Bridge: text = bridge; break;
                case MechanicTip.Gate: text = gate; break;
                case MechanicTip.Key: text = key; break;
                case MechanicTip.Brazier: text = brazier; break;
                case MechanicTip.Storm: text = storm; break;
                // The empty result is what makes MechanicGuide leave such a tip out of its queue.
                default: text = ""; break;
            }
            // Числа огня берутся из правил, а не зашиты в текст.
            return (text ?? "").Replace("{gain}", rules.Fire(rules.brazierGain))
                               .Replace("{threshold}", rules.Fire(rules.StormFire));
        }
    }
}
