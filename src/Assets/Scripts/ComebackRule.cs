using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>
    /// The pure decisions of the comebacks: how many, the cap each death puts on the
    /// run's grade, which of the player's men to send him to, and where beside that man
    /// to put him. One instance lives for the stage; GameManager asks it and writes
    /// the answers down.
    /// </summary>
    public class ComebackRule
    {
        public int Deaths { get; private set; }
        public int LeftToUse => Mathf.Max(0, data.comebacks - Deaths);

        public ComebackRule(ComebackData data)
        {
            this.data = data;
        }

        private readonly ComebackData data;

        /// <summary>
        /// Counts the fall. Returns whether the player may come back.
        /// </summary>
        public bool Died()
        {
            Deaths++;
            return Deaths <= data.comebacks;
        }

        /// <summary>
        /// The highest rank a run with this many deaths may have, or null for any rank.
        /// </summary>
        public string RankCap(int deaths)
        {
            if (deaths >= data.deathsForC)
            {
                return "C";
            }

            if (deaths >= data.deathsForB)
            {
                return "B";
            }

            return deaths >= data.deathsForA ? "A" : null;
        }

        private static readonly string[] ranks = { "S", "A", "B", "C" };

        /// <summary>
        /// The lower of two ranks, or the rank itself when there is no cap.
        /// </summary>
        public static string Worse(string rank, string cap)
        {
            if (cap == null) return rank;
            return System.Array.IndexOf(ranks, cap) > System.Array.IndexOf(ranks, rank) ? cap : rank;
        }

        /// <summary>
        /// The candidate nearest the body with no vikings near him, by index into
        /// the ordered (men, vikingsNear) pairs, or -1 when every candidate is contested.
        /// </summary>
        public int ChooseMan(Vector3 fell, Vector3[] men, int[] vikingsNear, int count)
        {
            var best = -1;
            var bestSqrDist = float.PositiveInfinity;

            for (var index = 0; index < count; index++)
            {
                if (vikingsNear[index] > 0) continue;

                var planar = men[index] - fell;
                planar.y = 0f;
                var sqrDist = planar.sqrMagnitude;
                if (sqrDist >= bestSqrDist) continue;

                bestSqrDist = sqrDist;
                best = index;
            }

            return best;
        }

        /// <summary>
        /// A spot behind that man, away from the foe (or from where the player fell).
        /// </summary>
        public Vector3 SpotBehind(Vector3 man, bool hasFoe, Vector3 foe, Vector3 fell, int attempt)
        {
            var awayFromFoe = man - (hasFoe ? foe : fell);
            awayFromFoe.y = 0f;
            awayFromFoe = awayFromFoe.sqrMagnitude > 0.0001f ? awayFromFoe.normalized : Vector3.back;

            var t = attempt == 0 ? 0.5f : attempt == 1 ? 0f : 1f;
            return man + awayFromFoe * Mathf.Lerp(data.behindMin, data.behindMax, t);
        }

        /// <summary>
        /// The way to face from a spot: toward the man, on level ground.
        /// </summary>
        public Vector3 FacingFrom(Vector3 spot, Vector3 man)
        {
            var look = man - spot;
            look.y = 0f;
            return look.sqrMagnitude > 0.0001f ? look.normalized : Vector3.forward;
        }
    }
}
