using System;
using UnityEngine;

namespace ChainmailAndLead
{
    // A man's health: the player's, every Viking's and every Englishman's. Changed is raised on
    // every change, the fatal blow included; Died once, inside the blow that kills. Blows on the
    // dead, or on a man who cannot be hurt, change nothing.
    public class Health : MonoBehaviour
    {
        [SerializeField] private float max = 100f;

        private float current;
        private float graceUntil = float.NegativeInfinity;

        public float Current => current;
        public float Max => max;
        public bool IsDead => current <= 0f;

        // Set while a roll carries him through blows.
        public bool Invulnerable { get; set; }

        // A blow is lost on him: rolling, or still in the grace after a comeback.
        public bool Unhurtable => Invulnerable || Time.time < graceUntil;

        public event Action<Health> Changed;
        public event Action<Health> Died;

        private void Awake()
        {
            // Until this runs current is 0, so he reads as dead.
            current = max;
        }

        public void TakeDamage(float amount)
        {
            // Dead is checked first, so Died fires only once; a zero or negative amount never
            // heals.
            if (IsDead || Unhurtable || amount <= 0f) return;

            // 30 left and a 50 blow leave 0, never less.
            current = Mathf.Max(0f, current - amount);
            Changed?.Invoke(this);
            if (IsDead) Died?.Invoke(this);
        }

        // The living only, and never past his most.
        public void Heal(float amount)
        {
            if (IsDead || amount <= 0f || current >= max) return;

            current = Mathf.Min(max, current + amount);
            Changed?.Invoke(this);
        }

        // Back on his feet at full health, and past harm for the grace.
        public void Revive(float graceSeconds)
        {
            // There is no dead check, so this also tops up the living; after it he can die and
            // raise Died again.
            current = max;
            // A grace of 0 or less gives none.
            graceUntil = Time.time + graceSeconds;
            Changed?.Invoke(this);
        }

        // A fresh life for a pooled man: full health at this most.
        public void ResetTo(float max)
        {
            // Invulnerable is left as it was.
            this.max = max;
            current = max;
            graceUntil = float.NegativeInfinity;
            Changed?.Invoke(this);
        }

        // His most and what he has left, both by this share, and nothing raised: the caller keeps
        // its own count in step (Enemy.Demoralize).
        public void Rescale(float share)
        {
            // A share of 0.5 turns 60 of 100 into 30 of 50.
            max *= share;
            current *= share;
        }
    }
}
