namespace ChainmailAndLead
{
    /// <summary>How many English the battle has put out and how many are still alive,
    /// and whether enough stand in the line to charge. Kept apart from the scene script
    /// so the arithmetic is testable on its own.</summary>
    public class EnglishArmy
    {
        readonly int opening;
        readonly BattleData.Refill refill;
        readonly int squadSize;
        readonly float chargeShare;

        public int Alive { get; private set; }
        public int Total { get; private set; }
        public bool Lost { get; private set; }

        public EnglishArmy(int opening, BattleData.Refill refill, int squadSize, float chargeShare)
        {
            this.opening = opening;
            this.refill = refill;
            this.squadSize = squadSize;
            this.chargeShare = chargeShare;
        }

        /// <summary>The most the battle could ever put out over the given points.</summary>
        public int Most(int points)
        {
            // points must be at least 1. Opening 20, squads of 5 and 4 points gives 20 + 5 × 3 =
            // 35.
            return opening + (refill == BattleData.Refill.SquadEachPoint ? squadSize * (points - 1) : 0);
        }

        /// <summary>The next point came: the opening count for the first, a squad for
        /// each later one under SquadEachPoint, otherwise nothing. Returns the count.</summary>
        public int Opened(int point)
        {
            // Point 0 is the first point and brings the opening count.
            int added = point == 0 ? opening : (refill == BattleData.Refill.SquadEachPoint ? squadSize : 0);
            Alive += added;
            Total += added;
            return added;
        }

        /// <summary>One dropped. True only the first time that leaves none alive — a
        /// count that never had men in it is not a loss.</summary>
        public bool Fell()
        {
            // Keeps Alive from going below zero.
            if (Alive == 0) return false;
            Alive--;
            // Lost stays set; later refills that raise Alive do not clear it.
            if (Alive > 0 || Lost) return false;
            Lost = true;
            return true;
        }

        public bool ReadyToCharge(int inLine)
        {
            // The 0.001 absorbs float error. Share 0.6 of 10 alive needs 6 in line. With none
            // alive, the line is always ready.
            return inLine >= chargeShare * Alive - 0.001f;
        }
    }
}
