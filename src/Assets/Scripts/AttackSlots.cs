namespace ChainmailAndLead
{
    /// <summary>
    /// A fixed number of places from which a target may be attacked at once.
    /// </summary>
    public class AttackSlots
    {
        private readonly int capacity;
        private int taken;

        public AttackSlots(int capacity)
        {
            this.capacity = capacity;
        }

        /// <summary>True while at least one slot is free.</summary>
        public bool HasFree { get { return taken < capacity; } }

        /// <summary>True when only one attacker is allowed at a time.</summary>
        public bool OneAtATime { get { return capacity == 1; } }

        /// <summary>
        /// Only a true result takes a slot; with a capacity of zero or less every call fails and no
        /// slot is ever taken.
        /// </summary>
        public bool TryTake()
        {
            if (taken >= capacity) return false;
            taken++;
            return true;
        }

        /// <summary>
        /// Each Return should match an earlier successful TryTake, since the count has no floor
        /// here.
        /// </summary>
        public void Return() { taken--; }

        public void Clear() { taken = 0; }
    }
}
