using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>
    /// When a raid puts its men ashore, and how many each landing makes.
    /// The first landing comes a set time after the raid begins, the rest
    /// every interval after. A landing lands no more men than the field cap
    /// leaves room for, and none at all while the field is full.
    /// </summary>
    public class RaidPlan
    {
        readonly int size;
        readonly float firstAfter;
        readonly float every;
        readonly int fieldCap;
        readonly int idleBelow;

        bool began;
        float nextAt;

        public RaidPlan(int size, float firstAfter, float every,
            int fieldCap, int idleBelow)
        {
            this.size = size;
            this.firstAfter = firstAfter;
            this.every = every;
            this.fieldCap = fieldCap;
            this.idleBelow = idleBelow;
        }

        public bool Began => began;
        /// <summary>A new battle: the raid has not begun.</summary>
        public void Reset() => began = false;

        /// <summary>The raid begins: the first landing is timed from here.</summary>
        public void Begin(float now)
        {
            // Only the first call times the landing. Calling it again does not move nextAt.
            if (began) return;
            began = true;
            nextAt = now + firstAfter;
        }

        /// <summary>How many men a new landing makes at <paramref name="now"/>.</summary>
        public int Due(float now, int inField, int waiting, bool allIn = false,
            int idleInField = -1)
        {
            if (!began || waiting <= 0)
                return 0;

            // It lands only into the room the field cap leaves.
            var room = fieldCap - inField;
            if (room <= 0)
                return 0;

            // Before the next landing is due, it waits unless the field has
            // thinned to idleBelow or everything is to come in at once.
            if (now < nextAt
                && (idleInField >= 0 ? idleInField : inField) > idleBelow
                && !allIn)
            {
                return 0;
            }

            // Every landing restarts the interval, even an early one, so the next timed landing
            // comes every seconds after it.
            nextAt = now + every;

            // A full landing, or what is left waiting, no more than the room.
            var men = (size < waiting && !allIn) ? size : waiting;
            return men < room ? men : room;
        }
    }
}
