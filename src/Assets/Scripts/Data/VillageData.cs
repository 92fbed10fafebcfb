using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>
    /// A village: its ground, the men it holds and refills, the looters and English budgets,
    /// and how far its garrison reaches.
    /// </summary>
    [CreateAssetMenu(menuName = "Chainmail & Lead/Village Data")]
    public class VillageData : ScriptableObject
    {
        [Min(0)] public int point;
        /// <summary>
        /// Vector2.y holds the world z here.
        /// </summary>
        public Vector2 boxMin;                // the village block's x z corners
        public Vector2 boxMax;
        public Vector2[] spots;
        public Vector2[] entries;
        public float groundY = 14f;
        public float spotRadius = 4f;

        [Min(0)] public int maxMen = 110;
        /// <summary>
        /// With the defaults, refilling starts below 90 of the 110 men.
        /// </summary>
        [Min(0)] public int refillBelow = 90;
        [Range(0f, 1f)] public float vikingPart = 0.4f;
        [Range(0f, 1f)] public float share = 0.45f;
        /// <summary>
        /// With the defaults, 6 men every 0.5 seconds is 12 a second.
        /// </summary>
        [Min(1)] public int refillPerStep = 6;
        public float stepEvery = 0.5f;

        [Min(0)] public int looterBudget = 120;
        [Min(0)] public int englishBudget = 180;
        /// <summary>
        /// The inspector keeps this between 0.2 and 1.
        /// </summary>
        [Range(0.2f, 1f)] public float looterHealth = 0.6f;
        [Range(0f, 1f)] public float looterStrike = 0.7f;
        [Range(0f, 1f)] public float looterMiss = 0.25f;

        public float holdReach = 40f;
        [Min(0)] public int garrisonMin = 10;
        public float activeRange = 140f;
        public float hysteresis = 20f;
        public float huntMargin = 8f;
    }
}
