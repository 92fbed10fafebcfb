namespace ChainmailAndLead
{
    /// <summary>
    /// Counting who is still talking, so two hundred men cannot start talking at once. Start
    /// times are written in a ring, so each new start takes the slot of the one that started
    /// longest ago. Major calls may take the reserved slots that minor ones may not.
    /// </summary>
    public class VoiceLimiter
    {
        private readonly float[] starts;
        private readonly float window;
        private readonly int reserved;
        private int next;

        public VoiceLimiter(int cap, float window, int reserved)
        {
            // cap must be at least 1, since next wraps modulo it.
            starts = new float[cap];
            this.window = window;
            this.reserved = reserved;
            Reset();
        }

        public void Reset()
        {
            for (int i = 0; i < starts.Length; i++)
                starts[i] = float.NegativeInfinity;
            next = 0;
        }

        /// <summary>How many voices still count as talking at this time.</summary>
        public int Within(float now)
        {
            int count = 0;
            for (int i = 0; i < starts.Length; i++)
                if (now - starts[i] < window)
                    count++;
            return count;
        }

        public bool TryStart(float now, bool major)
        {
            // Minor calls stop at cap − reserved. For example, with cap 10 and reserved 2, a minor
            // call is refused at 8 talking and a major one at 10.
            if (Within(now) >= (major ? starts.Length : starts.Length - reserved))
                return false;

            // The ring overwrites the slot written longest ago.
            starts[next] = now;
            next = (next + 1) % starts.Length;
            return true;
        }
    }
}
