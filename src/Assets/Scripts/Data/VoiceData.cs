using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>
    /// The voices and battle sounds of the men: clips, volumes, pitch ranges and how far they carry.
    /// </summary>
    [CreateAssetMenu(menuName = "Chainmail & Lead/Voice Data")]
    public class VoiceData : ScriptableObject
    {
        public AudioClip[] hurt;
        public AudioClip[] death;
        public AudioClip[] battleCry;
        public AudioClip[] crowdCharge;
        public AudioClip[] whoosh;
        public AudioClip horn;
        [Range(0f, 1f)] public float whooshVolume = 0.8f;
        /// <summary>
        /// The pitch vectors hold the low end in x and the high end in y. A range of 0.9 to 1.1 is
        /// ten percent either way.
        /// </summary>
        public Vector2 whooshPitch = new Vector2(0.9f, 1.1f);
        [Range(0f, 1f)] public float hornVolume = 0.9f;
        public Vector2 hornPitch = new Vector2(0.97f, 1.03f);
        [Range(0f, 1f)] public float hurtVolume = 0.8f;
        [Range(0f, 1f)] public float deathVolume = 1f;
        [Range(0f, 1f)] public float cryVolume = 1f;
        [Range(0f, 1f)] public float crowdVolume = 0.9f;
        public Vector2 hurtPitch = new Vector2(0.92f, 1.1f);
        public Vector2 deathPitch = new Vector2(0.85f, 1.15f);
        public Vector2 cryPitch = new Vector2(0.92f, 1.08f);
        /// <summary>
        /// This is the gap for the same man only; other men may still cry out during it.
        /// </summary>
        public float hurtGap = 1.5f;           // seconds before the same man cries out again
        public float hearDistance = 35f;
    }
}
