using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>
    /// The grenade: how far it is thrown, how long it burns, how hard it hits, how it throws
    /// the bodies it kills and how many kills buy one back.
    /// </summary>
    [CreateAssetMenu(menuName = "Chainmail & Lead/Grenade Data")]
    public class GrenadeData : ScriptableObject
    {
        public string displayName;

        public float fuseTime = 3.5f;       // seconds from throw to detonation
        public float throwSpeed = 16f;      // metres/second along the throw
        public float throwLift = 0.25f;     // added to the aim's vertical component
        /// <summary>
        /// Restitution: 0 stops it where it strikes, 1 keeps its whole speed.
        /// </summary>
        public float bounce = 0.35f;        // velocity restitution off what it strikes

        public float blastRadius = 8f;
        public float maxDamage = 400f;

        [Header("Bodies thrown")]
        public Vector2 launchHorizontal = new Vector2(4f, 9f);
        public Vector2 launchVertical = new Vector2(4.5f, 8f);
        public float launchGravity = 14f;
        public float launchSpin = 360f;
        public float launchFlightMax = 2.5f;

        [Header("Camera shake")]
        public float shakeRadius = 15f;
        public float shakeGain = 1.4f;

        [Header("Resupply by kills")]
        [Min(1)] public int killsPerGrenade = 15;
        [Min(1)] public int refundCap = 4;
    }
}
