namespace ChainmailAndLead
{
    /// <summary>The clock the relief is measured by: from the moment the clash
    /// forms. Standalone so it can be tested without a scene.</summary>
    public class ClashTimer
    {
        // How often the clash is looked for while it has not formed.
        const float checkEvery = 1f;

        readonly float after;
        float nextCheck;
        /// <summary>
        /// -1 means no clash has formed yet. Any value of 0 or more is the time it formed.
        /// </summary>
        float since = -1f;

        public ClashTimer(float after)
        {
            this.after = after;
        }

        public void Reset()
        {
            since = -1f;
            // A nextCheck of 0 lets the first look after a reset happen at once.
            nextCheck = 0f;
        }

        /// <summary>Whether the line should be looked for again. Only while no clash has
        /// formed and the check is not throttled.</summary>
        public bool WantsFormedCheck(float now)
        {
            // An after of zero or less switches the timer off: no checks, and never due.
            if (after <= 0f || since >= 0f || now < nextCheck) return false;
            // A check at 3.2 s throttles the next one to 4.2 s.
            nextCheck = now + checkEvery;
            return true;
        }

        /// <summary>The clash has formed: the clock now runs. The first call wins.</summary>
        public void Formed(float now)
        {
            if (since < 0f) since = now;
        }

        public bool Due(float now)
        {
            return after > 0f && since >= 0f && now - since >= after;
        }
    }
}
