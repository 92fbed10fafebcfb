using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>
    /// How a side's General thinks and when he orders a push, a rally, a hold or a flank.
    /// </summary>
    [CreateAssetMenu(menuName = "Chainmail & Lead/General Data")]
    public class GeneralData : ScriptableObject
    {
        [Header("Flank (once a war; the Vikings general only)")]
        public bool canFlank;

        [Header("Thinking")]
        [Min(1f)] public float thinkMin = 3f;                // seconds between one opinion and the next
        [Min(1f)] public float thinkMax = 5f;

        [Header("Orders")]
        [Min(1f)] public int pushWhenFoeBroken = 1;
        [Range(0f, 1f)] public float pushMorale = 0.6f;
        public float pushSeconds = 25f;
        [Range(0f, 1f)] public float rallyBelow = 0.55f;
        public float rallySeconds = 8f;
        public float holdSeconds = 10f;

        [Range(0f, 1f)] public float flankMinMorale = 0.7f;
        public float campSeconds = 40f;
        public float campDistance = 30f;

        public float flankEarliest = 20f;

        public float flankAfter = 80f;

        /// <summary>
        /// The inspector will not go below 3 seconds; values set from code are not clamped.
        /// </summary>
        [Min(3f)] public float warnSeconds = 4f;
        [Range(0.1f, 0.9f)] public float shoutAt = 0.5f;

        public float sideMargin = 25f;
        public float arriveWithin = 12f;

        [Range(0.1f, 1f)] public float arriveShare = 0.3f;
        public float pressIn = 35f;
        public float marchTimeout = 60f;
    }
}
