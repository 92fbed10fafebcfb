/*
 * Tracks one leader per company, with each one's last seen health and when he was last hurt, and
 * names a boss company. The boss is the most recently hurt leader, or else the one marked by
 * BossCame. Open clears the state for a new point and Came registers leaders. Watch must be polled
 * to notice health drops, and Fell removes a dead leader so he cannot stay boss.
 */
using System;
using UnityEngine;

namespace ChainmailAndLead
{
    public class LeaderWatch
    {
        /// <summary>
        /// Parallel arrays, all indexed by company.
        /// </summary>
        private readonly Enemy[] leaders;
        private readonly float[] leaderHealth;
        private readonly float[] hurtAt;
        private readonly Action changed;
        /// <summary>
        /// -1 means no company.
        /// </summary>
        private int pointBoss = -1;
        private int hurtLeader = -1;

        public LeaderWatch(int companies, Action changed)
        {
            leaders      = new Enemy[companies];
            leaderHealth = new float[companies];
            hurtAt       = new float[companies];
            // Negative infinity makes SinceHurt return positive infinity for a leader never hurt.
            Array.Fill(hurtAt, float.NegativeInfinity);
            this.changed = changed;
        }

        public int   Companies       => leaders.Length;
        public Enemy this[int company] => leaders[company];

        /// <summary>
        /// A recently hurt leader outranks the one marked by BossCame.
        /// </summary>
        public int BossCompany => hurtLeader >= 0 ? hurtLeader : pointBoss;

        public Health Boss
        {
            get
            {
                var company = BossCompany;
                return company >= 0 ? leaders[company].Health : null;
            }
        }

        public void Open()
        {
            Array.Clear(leaders, 0, leaders.Length);
            // Health is not cleared here; Came sets each company's baseline when its leader
            // arrives.
            Array.Fill(hurtAt, float.NegativeInfinity);
            pointBoss   = -1;
            hurtLeader  = -1;
        }

        public void Came(int company, Enemy leader)
        {
            leaders[company]      = leader;
            // Baseline health, so damage taken before arrival is not read as a hurt on the first
            // Watch.
            leaderHealth[company] = leader.Health.Current;
            hurtAt[company]       = float.NegativeInfinity;
        }

        /// <summary>How long since this leader was last hurt; infinity if he never has been.</summary>
        public float SinceHurt(int company, float now) => now - hurtAt[company];

        public void BossCame(int company) => pointBoss = company;

        /// <summary>The company whose leader stands nearest the given point, or -1.</summary>
        public int Nearest(Vector3 from)
        {
            int best     = -1;
            float bestSq = float.MaxValue;

            for (int i = 0; i < leaders.Length; i++)
            {
                var leader = leaders[i];
                if (leader == null) continue;

                float sq = (leader.transform.position - from).sqrMagnitude;
                // On equal distance the lower company index is kept.
                if (sq >= bestSq) continue;

                bestSq = sq;
                best   = i;
            }

            return best;
        }

        /// <summary>
        /// Notices which leader has lost health since the last call, records when,
        /// and makes the most recently hurt one the boss, announcing the change.
        /// </summary>
        public void Watch(float now)
        {
            for (int i = 0; i < leaders.Length; i++)
            {
                var leader = leaders[i];
                if (leader == null) continue;

                float health = leader.Health.Current;
                bool hurt = health < leaderHealth[i];
                leaderHealth[i] = health;
                if (hurt) hurtAt[i] = now;

                // The callback fires only when the hurt leader changes. Example: companies 0 and 2
                // both hurt in one call with none before fires it twice, and company 2 ends as
                // boss.
                if (!hurt || hurtLeader == i) continue;

                hurtLeader = i;
                changed();
            }
        }

        public bool Fell(int company, Enemy enemy)
        {
            // Only the registered leader counts; any other man of the company returns false.
            if (leaders[company] != enemy) return false;

            leaders[company] = null;
            if (pointBoss == company)  pointBoss  = -1;
            if (hurtLeader == company) hurtLeader = -1;
            return true;
        }

        /// <summary>Whether the position lies within any living leader's engage range.</summary>
        public bool WithinReach(Vector3 position)
        {
            for (int i = 0; i < leaders.Length; i++)
            {
                var leader = leaders[i];
                if (leader == null) continue;

                float reach = leader.Data.engageRange;
                // Strictly inside: a man exactly at engageRange is out of reach.
                if ((leader.transform.position - position).sqrMagnitude < reach * reach) return true;
            }

            return false;
        }
    }
}
