namespace ChainmailAndLead
{
    /// <summary>
    /// Whether a crowd is close enough to earn a framing: it starts once the count reaches
    /// enterCount, and clears only after the count has stayed below stayCount for
    /// lingerTime seconds. Pure, fed one count per frame.
    /// </summary>
    public class CrowdFramingRule
    {
        private readonly int enterCount;
        private readonly int stayCount;
        private readonly float lingerTime;
        private float thinFor;

        public bool Active { get; private set; }

        public CrowdFramingRule(int enterCount, int stayCount, float lingerTime)
        {
            this.enterCount = enterCount;
            this.stayCount = stayCount;
            this.lingerTime = lingerTime;
        }

        /// <summary>
        /// Hysteresis: entering needs enterCount, but staying needs only stayCount. The linger
        /// timer counts consecutive thin time, so with lingerTime 2 the framing clears only after 2
        /// seconds below stayCount without a break.
        /// </summary>
        public bool Update(int count, float deltaTime)
        {
            if (!Active)
            {
                if (count >= enterCount)
                {
                    Active = true;
                    thinFor = 0f;
                }

                // The entering frame returns true and starts the thin timer from zero.
                return Active;
            }

            // Any frame at or above stayCount restarts the linger wait from nothing.
            if (count >= stayCount)
            {
                thinFor = 0f;
            }
            else if ((thinFor += deltaTime) >= lingerTime)
            {
                Active = false;
            }

            return Active;
        }

        public void Reset()
        {
            Active = false;
            thinFor = 0f;
        }
    }
}
