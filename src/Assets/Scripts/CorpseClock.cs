using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>
    /// How long a fallen man lies before he goes into the ground: a random hold between the two
    /// limits, then a slow sink.
    /// </summary>
    public class CorpseClock
    {
        public const float HoldMin = 10.5f;
        /// <summary>
        /// Holds run from 10.5 to 14.5 seconds, so Hold(0.5) gives 12.5.
        /// </summary>
        public const float HoldMax = HoldMin + 4f;   // spread of the hold before the sinking starts
        /// <summary>
        /// Depth grows linearly over this time, so halfway through the sink a body is 0.5 below
        /// where it lay.
        /// </summary>
        public const float SinkTime = 3f;      // how long the slow descent lasts
        public const float SinkDepth = 1f;     // well past the ground, so none bob into sight

        private float age;
        private float sinkFrom;

        /// <summary>Seconds since the man fell.</summary>
        public float Age { get { return age; } }
        /// <summary>True once the slow slide down has started.</summary>
        public bool Sinking { get { return age >= sinkFrom; } }
        /// <summary>True once the body is gone for good.</summary>
        public bool Gone { get { return age >= sinkFrom + SinkTime; } }
        /// <summary>Whether this one's hold was cut short.</summary>
        public bool CutShort { get; private set; }

        /// <summary>
        /// How far into the ground the body has already gone.
        /// </summary>
        public float Depth { get { return SinkDepth * Mathf.Clamp01((age - sinkFrom) / SinkTime); } }
        /// <summary>The hold for a roll between 0 and 1.</summary>
        public static float Hold(float roll) { return Mathf.Lerp(HoldMin, HoldMax, roll); }
        /// <summary>
        /// A hold of zero or less makes the body sink from the first frame.
        /// </summary>
        public void Start(float hold) { age = 0f; sinkFrom = hold; CutShort = false; }
        public void Tick(float deltaTime) { age += deltaTime; }
        /// <summary>
        /// This only ever brings the sink earlier; a body already sinking keeps its schedule and is
        /// not marked as cut short.
        /// </summary>
        public void SinkNow() { if (age < sinkFrom) { sinkFrom = age; CutShort = true; } }
    }
}
