using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>
    /// The relief: which worn body is marked for help, what the help must achieve and what it
    /// is worth, the ground taken and the front faltering under fire.
    /// </summary>
    [CreateAssetMenu(menuName = "Chainmail & Lead/Relief Data")]
    public class ReliefData : ScriptableObject
    {
        [Header("The mark")]
        [Range(0f, 1f)] public float markBelow = 0.7f;
        public float earliest = 20f;
        public float markAt = 45f;
        [Min(1)] public int maxMarks = 1;
        public float cooldown = 40f;

        [Header("The help")]
        public float windowSeconds = 60f;
        [Min(1)] public int helpKills = 10;

        [Header("What it is worth")]
        [Min(0)] public int surgeReach = 2;
        public float surgeMetres = 14f;
        public float pushSeconds = 25f;
        public float hurrySeconds = 6f;
        public bool presserStaysBroken = true;
        public float presserFallback = 12f;
        [Range(0f, 1f)] public float neighbourShock = 0.15f;
        public float cheerSeconds = 3f;

        [Header("The ground taken (see GroundWatch)")]
        public float takeAlong = 10f;
        [Range(0f, 1f)] public float englishShare = 0.1f;
        /// <summary>
        /// With the default of 0.5, a mark whose front was 30 metres must reach 15.
        /// </summary>
        [Range(0f, 1f)] public float groundShare = 0.5f;       // share of the mark's original front it must reach
        public float groundHold = 5f;          // and stand for this long before it counts as taken
        /// <summary>
        /// The default of 330 seconds is five and a half minutes.
        /// </summary>
        public float fallbackSeconds = 330f;
        public float fallbackEvery = 10f;

        [Header("The front falters (see VolleyWatch)")]
        [Min(1)] public int volleyKills = 6;
        public float volleySeconds = 8f;
        public float falterDisorder = 4f;
        public float stallSeconds = 6f;
    }
}
