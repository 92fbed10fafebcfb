namespace ChainmailAndLead
{
    /// <summary>Whether the ground of a battle point has been lost long enough to call
    /// for relief: the English share past the line has reached englishShare (or a
    /// fallback was called), and the share still fighting has fallen to groundShare,
    /// both held together for groundHold seconds. Also picks which unit falls back.</summary>
    public class GroundWatch
    {
        readonly ReliefData data;
        float held;
        float nextFallback;
        bool gaveUp;

        public GroundWatch(ReliefData data)
        {
            this.data = data;
            Reset();
        }

        public float Held => held;

        /// <summary>Whether a fallback has been called, after which the English share
        /// past the line no longer matters.</summary>
        public bool GaveUp => gaveUp;

        public void Reset()
        {
            held = 0f;
            gaveUp = false;
            // The first fallback comes fallbackSeconds after the clash.
            nextFallback = data.fallbackSeconds;
        }

        /// <summary>Of all the men the units have had, the share still fighting —
        /// routed, withdrawing, wavering or retreating units do not count.</summary>
        public static float FightingShare(BattleUnit[] units, int count)
        {
            int total = 0, fighting = 0;
            for (int i = 0; i < count; i++)
            {
                total += units[i].Total;
                // Total counts every man the unit has had; only the standing Strength of units
                // still fighting is added.
                if (!units[i].Routed && !units[i].Withdrawing && !units[i].Wavering && units[i].Order != UnitOrder.Retreat)
                    fighting += units[i].Strength;
            }
            // With no men at all the share is 1, so the ground never counts as lost.
            return total > 0 ? (float)fighting / total : 1f;
        }

        /// <summary>Counts how long the ground has been lost; resets as soon as it is
        /// not. True once it has been lost for groundHold seconds.</summary>
        public bool Tick(float deltaTime, float englishPast, float fightingShare)
        {
            // Once a fallback has been called, englishShare is waived. Any tick where the ground
            // is not lost sets held back to zero.
            if ((gaveUp || englishPast >= data.englishShare) && fightingShare <= data.groundShare)
                held += deltaTime;
            else
                held = 0f;
            // Returns true on every tick for as long as the ground stays lost.
            return held >= data.groundHold;
        }

        /// <summary>Once the fallback time has come, the standing, not withdrawing unit
        /// with the lowest morale (never `keep`) is picked to fall back, and the next
        /// fallback is due fallbackEvery later. Returns -1 when none is picked.</summary>
        public int Fallback(float sinceClash, BattleUnit[] units, int count, int keep = -1)
        {
            if (sinceClash < nextFallback) return -1;

            int fallen = -1;
            float lowest = float.PositiveInfinity;
            for (int i = 0; i < count; i++)
            {
                // A strict < sends ties to the lowest index.
                if (i != keep && units[i].Strength > 0 && !units[i].Withdrawing && units[i].Morale < lowest)
                {
                    lowest = units[i].Morale;
                    fallen = i;
                }
            }
            // When none is picked, the due time is unchanged, so the next call tries again.
            if (fallen >= 0)
            {
                nextFallback = sinceClash + data.fallbackEvery;
                // gaveUp stays set until Reset.
                gaveUp = true;
            }
            return fallen;
        }
    }
}
