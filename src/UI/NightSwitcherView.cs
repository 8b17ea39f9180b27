using System.Collections.Generic;
using UnityEngine;

namespace Solnorel.UI
{
    /// <summary>
    /// Колонка кружков ночей у кромки журнала: какие ночи открыты
    /// и какая идёт сейчас. Кружки создаются из префаба по числу ночей
    /// кампании. Закрытый кружок не нажать.
    /// </summary>
    public class NightSwitcherView : ControllerListener
    {
        public Transform tabsRoot;
        public NightTabView tabPrefab;

        readonly List<NightTabView> tabs = new();

        protected override void OnRefresh()
        {
            // Without a campaign, a root or a prefab the tabs are neither built nor updated.
            if (tabsRoot == null || tabPrefab == null || controller.campaign == null) return;
            var count = controller.LevelCount;
            // Tabs are only added; extra tabs beyond the night count are hidden, not destroyed.
            while (tabs.Count < count)
            {
                var tab = Instantiate(tabPrefab, tabsRoot);
                // index is captured per tab so each click plays its own night.
                var index = tabs.Count;
                if (tab.button != null)
                    tab.button.onClick.AddListener(() => controller.Play(index));
                tabs.Add(tab);
            }
            for (int i = 0; i < tabs.Count; i++)
            {
                var active = i < count;
                tabs[i].gameObject.SetActive(active);
                if (!active) continue;
                var level = controller.campaign.Get(i);
                // done means the night has a saved record, regardless of stars.
                tabs[i].Set(i, level, i == controller.LevelIndex,
                    controller.IsUnlocked(i), ProgressStore.Get(level) != null);
            }
        }
    }
}
