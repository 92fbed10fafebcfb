using System;

namespace ChainmailAndLead
{
    public class PointArmy
    {
        private readonly int pointCount;
        private readonly int lastStand;
        private readonly float leaderlessDamage;
        private readonly bool[] leaderFell;

        [Flags]
        public enum Outcome
        {
            None       = 0,
            LeaderFell = 1,
            LastStand  = 2,
            Cleared    = 4,
            StageWon   = 8,
            Charge     = 16
        }

        public enum State { Closed, Opening, Holding, Clash, LastStand, Cleared }

        public State Current { get; private set; }
        public int   Point   { get; private set; }
        public int   Total   { get; private set; }
        public int   Left    { get; private set; }
        public int   Withdrawn { get; private set; }

        public PointArmy(int pointCount, int maxCompanies, int lastStand, float leaderlessDamage)
        {
            this.pointCount       = pointCount;
            this.lastStand        = lastStand;
            this.leaderlessDamage = leaderlessDamage;
            leaderFell            = new bool[maxCompanies];
            Current               = State.Closed;
            Point                 = -1;
        }

        public void Open(int point, int total)
        {
            Point     = point;
            Total     = total;
            Left      = total;
            Withdrawn = 0;
            Array.Clear(leaderFell, 0, leaderFell.Length);
            Current   = State.Opening;
        }

        /// <summary>A company came through the same gap, and its men fight with this one.</summary>
        public void Reinforce(int count)
        {
            Total += count;
            Left  += count;
        }

        public void Formed()
        {
            // Only an opening point forms, so a running clash is not set back to Holding.
            if (Current == State.Opening) Current = State.Holding;
        }

        /// <summary>Starts the clash if the point is still opening or holding; false otherwise.</summary>
        public bool Charge()
        {
            if (Current != State.Opening && Current != State.Holding) return false;
            Current = State.Clash;
            return true;
        }

        /// <summary>
        /// A man of this company has fallen. The first loss starts the clash, and a
        /// fallen leader is noted once per company.
        /// </summary>
        public Outcome Fell(int company, bool leader)
        {
            // Once the point is empty, closed or cleared, later losses are ignored, so Left never
            // goes below zero.
            if (Left == 0 || Current == State.Closed || Current == State.Cleared) return Outcome.None;
            Left--;

            var outcome = Outcome.None;
            // Charge succeeds only when leaving Opening or Holding, so the flag appears at most
            // once per point. It is withheld when this loss empties the point.
            if (Charge() && Left > 0) outcome |= Outcome.Charge;
            // Reported once per company for each opened point. Open resets these marks.
            if (leader && !leaderFell[company])
            {
                leaderFell[company] = true;
                outcome |= Outcome.LeaderFell;
            }

            return Settle(outcome);
        }

        /// <summary>A man leaves the fight without falling; he counts as gone but not killed.</summary>
        public Outcome Withdraw()
        {
            if (Left == 0 || Current == State.Closed || Current == State.Cleared) return Outcome.None;

            // A withdrawal empties the point like a fall but never starts the clash or reports a
            // fallen leader.
            Left--;
            Withdrawn++;
            return Settle(Outcome.None);
        }

        /// <summary>Clears the point at once, whoever is still standing.</summary>
        public Outcome TakeGround()
        {
            if (Current == State.Closed || Current == State.Cleared) return Outcome.None;

            Current = State.Cleared;
            // Skips Settle, so Left may stay above zero after clearing.
            return Outcome.Cleared | (Point == pointCount - 1 ? Outcome.StageWon : 0);
        }

        private Outcome Settle(Outcome outcome)
        {
            // Clearing outranks the last stand. StageWon comes only on the final point: with
            // pointCount 3, Point 2.
            if (Left == 0)
            {
                Current = State.Cleared;
                outcome |= Outcome.Cleared;
                if (Point == pointCount - 1) outcome |= Outcome.StageWon;
            }
            else if (Left <= lastStand && Current != State.LastStand)
            {
                // Entered once. With lastStand 3, dropping from 4 to 3 left reports it, and 2 and
                // 1 do not.
                Current = State.LastStand;
                outcome |= Outcome.LastStand;
            }

            return outcome;
        }

        /// <summary>The remaining count is shown only once it is down to the last stand and not yet zero.</summary>
        public static bool RemainderShown(int left, int lastStand) => left > 0 && left <= lastStand;

        /// <summary>The damage factor of a company: reduced once its leader has fallen.</summary>
        public float DamageFactor(int company) => leaderFell[company] ? leaderlessDamage : 1f;
    }
}
