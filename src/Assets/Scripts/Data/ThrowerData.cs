using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>
    /// A band of throwers: how they form up, march to the high ground, throw their volleys
    /// and how their nerve holds.
    /// </summary>
    [CreateAssetMenu(menuName = "Chainmail & Lead/Thrower Data")]
    public class ThrowerData : ScriptableObject
    {
        public EnemyData thrower;
        [Min(1)] public int count = 8;
        /// <summary>
        /// With the defaults, 8 men in 4 columns stand in 2 rows.
        /// </summary>
        [Min(1)] public int columns = 4;
        public float spacing = 2f;
        [Header("March to the high ground (from the clash)")]
        public float arriveWithin = 8f;        // of a mark's own position
        /// <summary>
        /// With the defaults, 0.6 of 8 men is 4.8 men.
        /// </summary>
        [Range(0f, 1f)] public float arriveShare = 0.6f;
        public float marchTimeout = 60f;       // a mark with a blocked path is not waited out
        [Header("Volleys")]
        public float firstVolleyDelay = 3f;    // after they make the ground
        public float volleyGap = 9f;           // seconds between one volley and the next
        public float retryEvery = 1f;          // while there is nothing to throw at
        public float windUp = 1.5f;
        public float throwLead = 0.4f;
        /// <summary>
        /// Seconds in the air, fixed for every throw, unlike the range limits below.
        /// </summary>
        public float flightTime = 2.2f;        // flight seconds
        public float gravity = 9.81f;
        public float scatter = 2.5f;           // metres of landing jitter around the aim point
        public float minRange = 8f;
        public float maxRange = 55f;
        public float eyeHeight = 1.8f;
        /// <summary>
        /// A mask of 1 has only layer 0, Unity's Default layer, set.
        /// </summary>
        public LayerMask sight = 1;
        [Header("Nerve")]
        [Range(0f, 1f)] public float deathShock = 0.2f;
        /// <summary>
        /// At 0.02 a second, winning back one 0.2 shock takes 10 seconds.
        /// </summary>
        public float recoverPerSecond = 0.02f;
        [Range(0f, 1f)] public float breakBelow = 0.4f;
        public float routSpeed = 5f;
        public float routBack = 25f;
    }
}
