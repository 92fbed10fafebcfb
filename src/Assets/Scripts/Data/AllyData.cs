/*
 * A ScriptableObject asset of tuning values for one ally type, created from the Chainmail & Lead
 * asset menu. Each field is a public serialized value with a default, and deathLifts refers to a
 * DeathLiftData table.
 */
using UnityEngine;

namespace ChainmailAndLead
{
    [CreateAssetMenu(menuName = "Chainmail & Lead/Ally Data")]
    public class AllyData : ScriptableObject
    {
        public string displayName;
        public Ally prefab;
        public DeathLiftData deathLifts;
        public float maxHealth = 100f;
        public float moveSpeed = 4f;
        public float walkSpeed = 1.5f;
        public float jogSpeed = 3.5f;
        public float marchWithin = 20f;
        public float turnSpeed = 360f;
        public float engageRange = 20f;
        public float restlessAfter = 8f;
        public float attackDamage = 10f;
        public float attackRange = 1.8f;
        public float attackWindup = 0.5f;
        public float attackCooldown = 1.4f;
    }
}
