using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>
    /// The leadership a company point has left: it breaks the moment it has
    /// lost the leaders that once commanded it.
    /// </summary>
    public class PointMorale
    {
        readonly int[] leadersLeft;
        readonly bool[] broken;

        public PointMorale(int points)
        {
            leadersLeft = new int[points];
            broken = new bool[points];
        }

        /// <summary>What is left of a point: how many leaders still stand over it.</summary>
        public void Set(int point, int leaders)
        {
            leadersLeft[point] = leaders;
            broken[point] = false;
        }

        /// <summary>Whether the point has broken.</summary>
        public bool Broken(int point) => broken[point];

        /// <summary>
        /// A leader is gone: break the point when that leaves nobody to command it.
        /// True on the one call it breaks, so the report is made once.
        /// </summary>
        public bool LeaderGone(int point)
        {
            // A point set with zero leaders never breaks here, and a broken point stays broken
            // until Set is called again, so later calls return false.
            if (broken[point] || leadersLeft[point] <= 0)
                return false;

            // With 2 leaders, the first call leaves 1 and returns false, and the second reaches 0,
            // breaks the point and returns true.
            if (--leadersLeft[point] > 0)
                return false;

            broken[point] = true;
            return true;
        }
    }
}
