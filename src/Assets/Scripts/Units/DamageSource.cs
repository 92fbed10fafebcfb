using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ChainmailAndLead
{
    // Where a hit came from.
    public enum DamageSource
    {
        /// <summary>
        /// This is the zero value, so an unset DamageSource reads Melee.
        /// </summary>
        Melee,
        Axes,
        Flank,
        Other
    }
}
