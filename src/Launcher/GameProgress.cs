/*
 * Resolve turns tutorial state, saved progress and a scene list into a ContinueTarget, and the
 * struct only carries that result. The scene list is indexed in step with the campaign's levels.
 * Campaign data is consulted only after the tutorial counts as completed.
 */
namespace Solnorel.Launcher
{
    /// Resolves the launcher's Continue action: the tutorial while it is
    /// unfinished, then the first night without saved progress, or the
    /// level chooser once every night is done.
    public readonly struct ContinueTarget
    {
        public readonly bool available;
        public readonly bool chooseLevel;
        public readonly string scene;
        public readonly string description;
        public ContinueTarget(bool available, string scene, string description, bool chooseLevel = false)
        { this.available = available; this.scene = scene; this.description = description; this.chooseLevel = chooseLevel; }
    }

    public static class CampaignContinuation
    {
        public static ContinueTarget Resolve(Campaign campaign, string[] scenes)
        {
            if (!Features.TutorialFlow.Completed)
            {
                // A saved record for the first tutorial part offers the second part at index 1.
                // With no record, the target is unavailable and points at index 0.
                bool second = ProgressStore.Get("tutorial-01") != null;
                return new ContinueTarget(second, Features.TutorialFlow.Scenes[second ? 1 : 0],
                    second ? "Продолжить обучение: вторая часть" : "Сначала начните новую игру");
            }
            // Fails early when the campaign or scene list is missing, or when the campaign holds
            // no levels.
            if (!campaign || scenes == null || campaign.Count == 0)
                return new ContinueTarget(false, null, "Кампания не настроена");
            for (int i = 0; i < campaign.Count; i++)
            {
                LevelData level = campaign.Get(i);
                // A level with a saved record counts as done, and the first level without one
                // decides the target. For example, records for nights 1 and 2 but not 3 stop the
                // loop at i = 2.
                if (ProgressStore.Get(level) != null) continue;
                bool available = ProgressStore.CanPlay(campaign, i) && i < scenes.Length &&
                                 !string.IsNullOrEmpty(scenes[i]);
                return new ContinueTarget(available, available ? scenes[i] : null,
                    available ? $"Продолжить с ночи {level.number}: {level.title}\n" +
                        $"Уровень начнётся с начала" : "Уровень недоступен");
            }
            // Reached only when every level has a record. The target is available but has no
            // scene, so the caller must read chooseLevel instead of loading a scene.
            return new ContinueTarget(true, null,
                "Все ночи пройдены — выбрать уровень для повтора", chooseLevel: true);
        }
    }
}
