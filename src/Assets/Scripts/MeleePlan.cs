namespace ChainmailAndLead
{
    public static class MeleePlan
    {
        /// <summary>How much wider than the given width the line spreads.</summary>
        public const float Reach = 1.1f;

        /// <summary>
        /// Where one man stands across the line: the line spans the width widened
        /// by Reach, the men spaced evenly along it.
        /// </summary>
        public static float Across(int k, int count, float halfWidth)
        {
            // Example, 4 men over half-width 5: the line spans 11 and they stand at -4.125,
            // -1.375, 1.375 and 4.125. count must be at least 1.
            return -halfWidth * Reach + (k + 0.5f) / count * (2f * halfWidth * Reach);
        }

        /// <summary>The man's depth: alternately ahead of and behind the middle, every other pair closer in.</summary>
        public static float Along(int k, float mid, float depth) =>
            mid + ((k & 1) == 0 ? depth : -depth) * ((k & 2) == 0 ? 1f : 0.55f);

        /// <summary>The spot closest to the given across position, or -1.</summary>
        public static int Nearest(float[] spots, int count, float across)
        {
            int best     = -1;
            float bestGap = float.PositiveInfinity;

            for (int k = 0; k < count; k++)
            {
                float gap = spots[k] - across;
                if (gap < 0f) gap = -gap;
                // Ties keep the lower index; count 0 returns -1.
                if (gap >= bestGap) continue;

                bestGap = gap;
                best    = k;
            }

            return best;
        }
    }
}
