using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ChainmailAndLead
{
    // What a hit did to a man.
    [Flags]
    public enum HitConfirm
    {
        /// <summary>
        /// These are powers of two, so one hit can carry several. Headshot | Kill is 18.
        /// </summary>
        None = 0,
        Body = 1,
        Headshot = 2,
        Helmet = 4,
        Armour = 8,
        Kill = 16
    }
}
