using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ChainmailAndLead
{
    // Which death clip a man plays.
    public enum DeathPose
    {
        /// <summary>
        /// This is the zero value, so an unset DeathPose reads None.
        /// </summary>
        None,
        Random,
        Running,
        Front,
        Back,
        Left,
        Right,
        HeadFront,
        HeadBack
    }
}
