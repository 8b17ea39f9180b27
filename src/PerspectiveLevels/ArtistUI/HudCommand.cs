/*
 * Names the commands a HUD control can issue, from undo and hints to pausing, settings and menu.
 */
using Solnorel.Features;
using UnityEngine;

namespace Solnorel.PerspectiveLevels.ArtistUI
{
    public enum HudCommand
    {
        Undo,
        Hint,
        Restart,
        Next,
        Pause,
        Resume,
        CloseResult,
        Settings,
        MainMenu
    }
}
