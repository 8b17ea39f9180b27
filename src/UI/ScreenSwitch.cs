using UnityEngine;

namespace Solnorel.UI
{
    /// <summary>
    /// Свитчер экранов: показывает либо журнал (обложку), либо экран ночи.
    /// Свитчер не знает, что лежит внутри каждого блока.
    /// </summary>
    public class ScreenSwitch : ControllerListener
    {
        public GameObject journal;
        public GameObject play;

        protected override void OnRefresh()
        {
            // Every screen other than the journal counts as play.
            var onJournal = controller.Screen == GameScreen.Journal;
            SetActive(journal, onJournal);
            SetActive(play, !onJournal);
        }
    }
}
