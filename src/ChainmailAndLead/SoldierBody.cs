/*
 * Declares ground surface kinds and a body interface raising swing-start and death events.
 */
using System;
using UnityEngine;

namespace ChainmailAndLead
{
    public enum SurfaceKind
    {
        Dirt,
        Stone,
        Wood,
        Water,
    }

    public interface ISoldierBody
    {
        event Action SwingStarted;
        event Action Killed;
    }
}
