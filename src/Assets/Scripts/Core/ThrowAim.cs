using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>
    /// Where a thrown axe goes: the target, led by a share of its velocity over the flight time,
    /// plus a random error inside a flattened disc - so a brawl gets hit and miss, not the middle
    /// of everyone's shields.
    /// </summary>
    public static class ThrowAim
    {
        /// <summary>
        /// u1 and u2 are expected in 0 to 1.
        /// </summary>
        public static Vector3 Point(Vector3 target, Vector3 targetVelocity, float flight,
            float leadShare, float error, float u1, float u2)
        {
            float angle = u1 * Mathf.PI * 2f;
            // The square root spreads points evenly over the disc's area instead of bunching them
            // at the centre. For example, u2 = 0.25 gives half the radius.
            float wanderRadius = error * Mathf.Sqrt(u2);
            // The lead is velocity × flight × share. For example, 2 m/s, a 1 s flight and a share
            // of 0.5 put the aim 1 m ahead. The error is full across x and half as much in y and
            // z.
            return target + targetVelocity * (flight * leadShare)
                + new Vector3(Mathf.Cos(angle) * wanderRadius,
                    0.5f * Mathf.Sin(angle) * wanderRadius,
                    Mathf.Sin(angle) * wanderRadius * 0.5f);
        }
    }

    /// <summary>
    /// Limits the axes thrown at one crowd: how many may be in flight at once, the least gap
    /// between two throws, and a cap on the damage taken within a short window.
    /// </summary>
    public class ThrowBudget
    {
        /// <summary>
        /// Only the last 8 hits are kept. A ninth overwrites the oldest, so Recent never sums more
        /// than 8.
        /// </summary>
        private const int hitMemory = 8;

        private readonly int slots;
        private readonly float minGap;
        private readonly float burstWindow;
        private readonly float burstShare;

        private readonly float[] expiresAt;
        private readonly float[] slotDamage;
        private readonly float[] hitAt;
        private readonly float[] hitDamage;
        private int nextHit;
        private float lastStart;

        public ThrowBudget(int slots, float minGap, float burstWindow, float burstShare)
        {
            this.slots = slots;
            this.minGap = minGap;
            this.burstWindow = burstWindow;
            this.burstShare = burstShare;
            expiresAt = new float[slots];
            slotDamage = new float[slots];
            hitAt = new float[hitMemory];
            hitDamage = new float[hitMemory];
            Reset();
        }

        public void Reset()
        {
            for (int i = 0; i < slots; i++)
                expiresAt[i] = float.NegativeInfinity;
            for (int i = 0; i < hitMemory; i++)
                hitAt[i] = float.NegativeInfinity;
            lastStart = float.NegativeInfinity;
        }

        public int InFlight(float now)
        {
            int count = 0;
            for (int i = 0; i < slots; i++)
                if (expiresAt[i] > now)
                    count++;
            return count;
        }

        /// <summary>Damage the crowd has taken within the burst window.</summary>
        public float Recent(float now)
        {
            float taken = 0f;
            for (int i = 0; i < hitMemory; i++)
                if (now - hitAt[i] < burstWindow)
                    taken += hitDamage[i];
            return taken;
        }

        /// <summary>
        /// Claims one incoming axe of this size: the slot it will fly in until it lands or is
        /// freed, or -1 where the last throw was too recent, every slot is taken already,
        /// or the worst case (what was taken lately, plus what is still in the air, plus this
        /// axe) would break the burst share of a full man's health.
        /// </summary>
        public int Reserve(float now, float damage, float maxHealth, float hold)
        {
            if (now - lastStart < minGap)
                return -1;

            int free = -1;
            float owed = 0f;
            for (int i = 0; i < slots; i++)
            {
                // Slots still in the air count their damage as owed. The first expired slot is the
                // one taken.
                if (expiresAt[i] > now)
                    owed += slotDamage[i];
                else if (free < 0)
                    free = i;
            }

            if (free < 0)
                return -1;

            // The 1e-3 keeps a total that lands exactly on the cap from being refused by rounding.
            // For example, a share of 0.5 and 100 health give a cap of 50; 20 recent, 20 owed and
            // a 10 axe is allowed.
            if (Recent(now) + owed + damage > burstShare * maxHealth + 1e-3f)
                return -1;

            // The slot is held for hold until Launched replaces that with the flight time.
            expiresAt[free] = now + hold;
            slotDamage[free] = damage;
            lastStart = now;
            return free;
        }

        public void Launched(int slot, float now, float seconds)
        {
            // A -1 from a refused Reserve is ignored here and in Free.
            if (slot >= 0)
                expiresAt[slot] = now + seconds;
        }

        public void Free(int slot)
        {
            if (slot >= 0)
                expiresAt[slot] = float.NegativeInfinity;
        }

        public void Struck(float now, float damage)
        {
            hitAt[nextHit] = now;
            hitDamage[nextHit] = damage;
            nextHit = (nextHit + 1) % hitMemory;
        }
    }
}
