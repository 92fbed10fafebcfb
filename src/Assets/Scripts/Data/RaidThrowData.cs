using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>
    /// The stones a raid throws back: who throws, when, how the throw flies, and the limits
    /// that keep the pressure fair and readable.
    /// </summary>
    [CreateAssetMenu(menuName = "Chainmail & Lead/Raid Throw Data")]
    public class RaidThrowData : ScriptableObject
    {
        public EnemyProjectile projectilePrefab;

        [Header("Who throws")]
        [Range(0f, 1f)]
        public float share = 0.125f;
        [Min(1)] public int throwsPerMan = 2;
        public float rethrowGap = 3f;

        [Header("When he throws")]
        public float minRange = 12f;
        public float maxRange = 35f;
        public float lookEvery = 0.3f;
        public float windUp = 0.6f;            // crouch before the shot
        public float swingLead = 0.4f;         // arms raise this long before the stone leaves
        /// <summary>
        /// A mask of 1 has only layer 0, Unity's Default layer, set.
        /// </summary>
        public LayerMask sight = 1;

        [Header("The throw")]
        public float projectileSpeed = 22f;
        public float gravity = 4f;
        [Range(0f, 1f)] public float leadShare = 0.6f;
        public float aimError = 0.6f;
        public float aimHeight = 1f;

        [Header("Fair pressure (see ThrowBudget)")]
        [Min(1)] public int maxInFlight = 2;
        public float minGap = 1.5f;
        /// <summary>
        /// Range keeps the inspector value between 0 and 1, like the burst share below.
        /// </summary>
        [Range(0f, 1f)] public float damageShare = 0.17f;
        public float burstWindow = 2f;
        [Range(0f, 1f)] public float burstShare = 0.35f;

        [Header("Readable threat")]
        public float nearMissDistance = 3f;
        public float nearMissShake = 0.12f;
        public float indicatorSeconds = 1f;
    }
}
