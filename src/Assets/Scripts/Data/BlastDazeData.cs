/*
 * A ScriptableObject asset of tuning values, grouped by Header into reach, a screen pulse, and an
 * ears section with a pair of low-pass cutoffs and a tone clip.
 */
using UnityEngine;

namespace ChainmailAndLead
{
    [CreateAssetMenu(menuName = "Chainmail & Lead/Blast Daze Data")]
    public class BlastDazeData : ScriptableObject
    {
        [Header("Reach")]
        public float reach = 12f;
        [Min(0.1f)] public float closenessCurve = 0.8f;

        [Header("Screen pulse (a Volume's weight: up fast, down slow; the Volume is off when it is 0)")]
        public float pulseSeconds = 0.55f;
        public float pulseAttack = 0.07f;

        [Header("Ears (the master low-pass, and a thin whine)")]
        public float ringSeconds = 1.4f;
        public float ringAttack = 0.04f;
        public float ringHold = 0.35f;
        /// <summary>
        /// By default openCutoff sits far above dullCutoff, 22000 against 700.
        /// </summary>
        public float openCutoff = 22000f;
        public float dullCutoff = 700f;
        [Range(0f, 1f)] public float toneVolume = 0.30f;
        public AudioClip toneClip;
    }
}
