using System;

namespace ChainmailAndLead
{
    /// <summary>
    /// The pure arithmetic of grenades earned by kills.
    /// </summary>
    public static class GrenadeRefund
    {
        /// <summary>How many grenades a run's kills earn.</summary>
        public static int Earned(int kills, int killsPerGrenade)
        {
            if (kills <= 0) return 0;
            // A killsPerGrenade below 1 counts as 1. With 7 kills at 3 per grenade, 2 are earned
            // and the remainder is dropped.
            return kills / Math.Max(1, killsPerGrenade);
        }

        /// <summary>
        /// The count after newly earned grenades are added: unchanged when none were
        /// earned or the player is already at the cap, otherwise raised up to the cap.
        /// </summary>
        public static int After(int count, int earnedNow, int cap)
        {
            // A count already above the cap is kept, not lowered. Count 4, earned 3, cap 5 gives
            // 5.
            if (earnedNow <= 0 || count >= cap) return count;
            return Math.Min(cap, count + earnedNow);
        }
    }
}
