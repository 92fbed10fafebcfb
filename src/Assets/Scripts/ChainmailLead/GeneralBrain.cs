namespace ChainmailAndLead
{
    /// <summary>French generalship: the occasional look at the whole field that can
    /// change what a regiment is doing — pushing once enough of the foe has broken,
    /// rallying regiments low on morale, holding advances while losing, and deciding
    /// on a flank. Pure decision logic; the scene reads the field and carries out the
    /// orders.</summary>
    public class GeneralBrain
    {
        readonly GeneralData data;
        readonly System.Random random;
        float untilThink;

        public bool Pushing { get; private set; }
        public int Thoughts { get; private set; }
        public int Pushes { get; private set; }
        public int Rallies { get; private set; }

        /// <summary>Hold orders given to advancing units while losing.</summary>
        public int Holds { get; private set; }

        public GeneralBrain(GeneralData data, int seed)
        {
            this.data = data;
            // Seeded, so the same seed gives the same timing of looks.
            random = new System.Random(seed);
            // Reset also draws the first think interval.
            Reset();
        }

        public void Reset()
        {
            Pushing = false;
            untilThink = Next();
        }

        float Next()
        {
            // Uniform between thinkMin and thinkMax.
            return data.thinkMin + (float)random.NextDouble() * (data.thinkMax - data.thinkMin);
        }

        /// <summary>Counts down and says when another look is due.</summary>
        public bool Tick(float deltaTime)
        {
            untilThink -= deltaTime;
            // At most one look per tick, however large the delta.
            if (untilThink > 0f) return false;
            // Any overshoot is dropped; the next interval starts fresh from now.
            untilThink = Next();
            Thoughts++;
            return true;
        }

        /// <summary>A regiment far off that nobody has hurt for a long stretch is
        /// camping.</summary>
        public bool Camping(float sinceHurt, bool far)
        {
            return far && sinceHurt >= data.campSeconds;
        }

        /// <summary>Whether a flank is wanted: allowed at all, not before the earliest
        /// time, and either camping or late enough in the clash.</summary>
        public bool WantsFlank(float clashSeconds, bool camping)
        {
            return data.canFlank && clashSeconds >= data.flankEarliest && (camping || clashSeconds >= data.flankAfter);
        }

        /// <summary>Whether a unit is fit to go on a flank.</summary>
        public bool Fit(BattleUnit unit)
        {
            // A unit is fit only if it still has men, is not routed, broken or wavering, is not
            // already on a flank, and its morale is at least flankMinMorale.
            return unit.Strength > 0 && !unit.Routed && !unit.Broken && !unit.Wavering
                && unit.Order != UnitOrder.Flank && unit.Morale >= data.flankMinMorale;
        }

        public GeneralData Data => data;

        /// <summary>Says who pushes, who gets rallied and who holds. ownLosing is whether
        /// this side is losing, when a unit advancing on its own is called to hold.</summary>
        public void Think(BattleUnit[] own, BattleUnit[] foe, bool ownLosing)
        {
            int broken = 0;
            for (int i = 0; i < foe.Length; i++)
                if (foe[i].Strength > 0 && (foe[i].Broken || foe[i].Routed)) broken++;

            // Recomputed on every look, so pushing can stop again.
            Pushing = broken >= data.pushWhenFoeBroken;

            for (int i = 0; i < own.Length; i++)
            {
                var unit = own[i];
                if (unit.Strength <= 0 || unit.Routed) continue;
                if (unit.Order == UnitOrder.Flank) continue;   // a column out of the fight

                // Rally comes before push, and push before hold; a unit gets at most one order per
                // look.
                if (unit.HasLeader && !unit.Wavering && unit.Morale < data.rallyBelow)
                {
                    unit.Command(UnitOrder.Rally, data.rallySeconds);
                    Rallies++;
                }
                else if (Pushing && !unit.Wavering && unit.Morale >= data.pushMorale)
                {
                    unit.Command(UnitOrder.Advance, data.pushSeconds);
                    Pushes++;
                }
                else if (ownLosing && !unit.Commanded && unit.Order == UnitOrder.Advance)
                {
                    unit.Command(UnitOrder.Hold, data.holdSeconds);
                    Holds++;
                }
            }
        }
    }
}
