/*
 * Rebuilds the title screen on every controller event. It sets fixed headings from texts, the
 * campaign title and tagline, and a play button label chosen from saved progress. It also keeps
 * one JournalSlotView per campaign level. Slots are created from the prefab only while there are
 * fewer than the level count and are reused after that; extra slots are hidden, not destroyed.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Solnorel.UI
{
    /// <summary>
    /// Журнал смотрителя: ночи кампании и состояние каждой из них.
    /// Строки раскладываются в <see cref="slotsRoot"/> по данным кампании.
    /// </summary>
    public class JournalView : ControllerListener
    {
        public TMP_Text kicker;
        public TMP_Text title;
        public TMP_Text tagline;
        public TMP_Text playLabel;
        public TMP_Text journalKicker;
        public TMP_Text journalTitle;
        public TMP_Text rulesTitle;
        public TMP_Text rulesBody;
        public Transform slotsRoot;
        public JournalSlotView slotPrefab;

        readonly List<JournalSlotView> slots = new();

        protected override void OnRefresh()
        {
            var campaign = controller.campaign;
            SetText(kicker, Texts.titleKicker);
            if (campaign != null)
            {
                SetText(title, campaign.title);
                SetText(tagline, campaign.tagline);
            }
            SetText(journalKicker, Texts.journalKicker);
            SetText(journalTitle, Texts.journalTitle);
            SetText(rulesTitle, Texts.rulesTitle);
            SetText(rulesBody, Texts.rulesBody);

            // Counts the levels that have any saved progress. With 5 levels, 0 played gives the
            // play-first label, 5 played gives play-again, and 2 played gives the continue label
            // with the number of the level FirstUnfinished returns.
            var played = 0;
            for (int i = 0; i < controller.LevelCount; i++)
                if (ProgressStore.Get(campaign.Get(i)) != null) played++;
            var cont = controller.FirstUnfinished();
            var label = played == 0
                ? Texts.playFirst
                : played >= controller.LevelCount
                    ? Texts.playAgain
                    : F(Texts.playContinue, "n", campaign.Get(cont).number);
            SetText(playLabel, label.ToUpperInvariant());

            if (slotsRoot == null || slotPrefab == null || campaign == null) return;
            while (slots.Count < controller.LevelCount)
            {
                var slot = Instantiate(slotPrefab, slotsRoot);
                // The index is copied into a local before the lambda, so each button keeps its own
                // slot number and not the list count at click time.
                var index = slots.Count;
                if (slot.button != null)
                    slot.button.onClick.AddListener(() => controller.Play(index));
                slots.Add(slot);
            }
            for (int i = 0; i < slots.Count; i++)
            {
                var active = i < controller.LevelCount;
                slots[i].gameObject.SetActive(active);
                if (!active) continue;
                var level = campaign.Get(i);
                slots[i].Set(level, controller.IsUnlocked(i), ProgressStore.Get(level), Texts);
            }
        }
    }
}
