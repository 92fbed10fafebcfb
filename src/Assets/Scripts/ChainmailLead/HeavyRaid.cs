namespace ChainmailAndLead
{
    /// <summary>How much the French commit in heavy men: two plain decisions, kept
    /// apart from the battle so the arithmetic is testable on its own.</summary>
    public static class HeavyRaid
    {
        /// <summary>How many heavy men go out, given how many were sent: none below
        /// minWave, one below twoAt, two from there on.</summary>
        public static int PerWave(int sent, int minWave, int twoAt)
        {
            // With minWave 4 and twoAt 8: 3 sent gives 0, 5 gives 1, and 8 gives 2.
            if (sent < minWave) return 0;
            return sent < twoAt ? 1 : 2;
        }

        /// <summary>Which kind of man can be let out as a raider: not the leader, and
        /// only one that moves, has no ranged piece and no shove.</summary>
        public static bool Eligible(bool leader, EnemyData kind)
        {
            // A shoveDistance of zero or less means no shove.
            return !leader && kind.moveSpeed > 0f && kind.projectilePrefab == null && kind.shoveDistance <= 0f;
        }
    }
}
