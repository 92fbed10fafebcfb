using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>
    /// How one side's men hold together: a 0 to 1 nerve that shocks knock down and that recovers,
    /// the thresholds that decide advance, retreat, wavering and rout, and the disorder, rout and
    /// withdrawal that follow.
    /// </summary>
    [CreateAssetMenu(menuName = "Chainmail & Lead/Morale Data")]
    public class MoraleData : ScriptableObject
    {
        public bool leaderlessWithdraw;

        /// <summary>
        /// Min takes a float here but still holds this int at zero or more in the inspector.
        /// </summary>
        [Min(0f)]
        public int withdrawAfterBreaks;

        [Range(0f, 1f)]
        public float startMorale = 1f;

        [Header("Shocks (morale lost)")]
        [Range(0f, 1f)] public float leaderFell = 0.35f;
        [Range(0f, 1f)] public float leaderShot = 0.08f;
        [Range(0f, 1f)] public float blast = 0.25f;
        [Range(0f, 4f)] public float casualties = 1.2f;
        [Range(0f, 1f)] public float vikingShock = 0.75f;
        [Range(0f, 1f)] public float neighbourRout = 0.15f;

        [Header("Recovery and thresholds")]
        [Range(0f, 1f)] public float recoverPerSecond = 0.004f;
        [Range(0f, 1f)] public float winPerSecond = 0.004f;
        [Range(0f, 1f)]
        public float rallyPerSecond = 0.03f;
        /// <summary>
        /// The defaults fall in order: advance above 0.8, retreat below 0.6, waver below 0.5, rout
        /// below 0.2.
        /// </summary>
        [Range(0f, 1f)] public float advanceAbove = 0.8f;
        [Range(0f, 1f)] public float retreatBelow = 0.6f;
        [Range(0f, 1f)] public float waveringBelow = 0.5f;
        [Range(0f, 1f)] public float routBelow = 0.2f;
        [Range(0f, 0.3f)] public float winMargin = 0.05f;
        [Range(0f, 0.2f)] public float hysteresis = 0.05f;

        [Header("Orders")]
        public float thinkEvery = 1f;  // decide at most this often
        public float stepMetres = 3f;
        public float stepEvery = 3f;
        public float maxAdvance = 24f;
        public float maxFallback = 30f;

        [Header("Disorder")]
        public float disorderSeconds = 4f;
        public float scatterRadius = 8f;
        [Range(0f, 1f)] public float disorderSpeed = 0.6f;
        [Range(0f, 1f)] public float disorderDamage = 0.6f;
        public float millRadius = 3f;
        public float millEvery = 1.5f;

        [Header("Blast and rout")]
        public float blastReach = 1.5f;
        public float routSpeed = 5.5f;
        public float routBack = 35f;
        public float rallyAfter = 10f;
        public float leaderlessRally = 1.5f;
        /// <summary>
        /// At the defaults 0.65 sits above retreatBelow, 0.6, and below advanceAbove, 0.8.
        /// </summary>
        [Range(0f, 1f)] public float rallyMorale = 0.65f;

        [Header("Withdrawal (Viking units only)")]
        public bool vikingsStand = true;
        public float withdrawTimeout = 8f;
        public float withdrawSpread = 3f;      // each marches to its own slot along the axis, not into one clump
    }
}
