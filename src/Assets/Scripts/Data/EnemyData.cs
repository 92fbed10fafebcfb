/*
 * A ScriptableObject asset of tuning values for one enemy type. It refers to its Enemy prefab and,
 * further down, to a DeathLiftData table and an EnemyProjectile prefab. The Min, Range and Header
 * attributes only shape the inspector.
 */
using UnityEngine;

namespace ChainmailAndLead
{
    [CreateAssetMenu(menuName = "Chainmail & Lead/Enemy Data")]
    public class EnemyData : ScriptableObject
    {
        public string displayName;
        public Enemy prefab;
        public float maxHealth = 100f;

        /// <summary>The share of a hit on an armoured man that lands: 0.5 halves it.</summary>
        [Range(0f, 1f)]
        public float armouredDamage = 1f;

        public float armouredArc = 200f;
        public float underAngle = 12f;
        public float moveSpeed = 4f;
        public float walkSpeed = 1.5f;
        public float jogSpeed = 3.5f;
        public float marchWithin = 20f;
        public float turnSpeed = 360f;
        public float engageRange = 20f;
        public float restlessAfter = 8f;
        public float attackDamage = 10f;
        public float damageVsSoldiers = 1f;
        public float attackRange = 1.8f;
        public float attackWindup = 0.4f;
        public float attackCooldown = 1.2f;
        /// <summary>
        /// These nine fields have no initialiser, so they start at 0 or false in a new asset.
        /// </summary>
        public float headshotMultiplier;
        public bool armourFallsWithShield;
        public float shieldHealth;
        public float guardWalkWithin;
        public bool ignoresAttackSlots;
        public bool volleyThrower;
        public float guardStep;
        public bool heavyStaggerOnly;
        public float staggerGap;
        /// <summary>
        /// Read through DeathLiftData.Of, which matches on avatar and animator state hash and
        /// returns 0 for any pair not listed.
        /// </summary>
        public DeathLiftData deathLifts;

        [Header("A blow that shoves the player (the huscarl; 0: none)")]
        public float shoveDistance;
        public float shoveSeconds = 0.3f;
        public float shoveLock = 0.4f;
        public float shoveCooldown = 20f;
        [Range(0f, 1f)]
        public float shoveShake = 0.8f;

        [Header("Stagger (a hit of the player's that leaves him standing stops him, and costs him a blow he has begun)")]
        public float staggerMin = 0.3f;
        public float staggerMax = 0.6f;
        public float staggerDamage = 100f;
        public float voicePitch = 1f;
        /// <summary>
        /// The speed, damage, cooldown and range fields that follow this prefab reference default
        /// to 18, 20, 4 and 30.
        /// </summary>
        public EnemyProjectile projectilePrefab;
        public float projectileSpeed = 18f;
        public float throwDamage = 20f;
        public float throwCooldown = 4f;
        public float throwRange = 30f;
    }
}
