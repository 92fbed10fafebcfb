using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>The target a standing Frenchman goes for, and where his unit is sent.</summary>
    public static class FrontFight
    {
        /// <summary>The index picked by a roll in 0..1 among the men within reach in
        /// front of the player (or, with none in front, all within reach); the nearest
        /// when none is within reach, and -1 when there are none at all.</summary>
        public static int PickEnglish(Vector3[] at, int count,
            Vector3 player, Vector3 facing, float within, float roll)
        {
            if (count <= 0) return -1;

            // Distances are squared and taken on the ground plane; height is ignored.
            float reach = within * within;
            int inReach = 0, inReachInFront = 0, nearest = -1;
            float nearestSq = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                float x = at[i].x - player.x, z = at[i].z - player.z;
                float sq = x * x + z * z;
                if (sq < nearestSq)
                {
                    nearestSq = sq;
                    nearest = i;
                }
                if (sq > reach) continue;
                inReach++;
                // In front means a positive dot with facing; facing need not be normalised.
                if (x * facing.x + z * facing.z > 0f) inReachInFront++;
            }
            if (inReach == 0) return nearest;

            bool inFront = inReachInFront > 0;
            int pool = inFront ? inReachInFront : inReach;
            // The Min keeps a roll of 1 inside the pool. A pool of 4 with roll 0.6 picks the third
            // match in array order.
            int wanted = Mathf.Min(pool - 1, (int)(Mathf.Clamp01(roll) * pool));

            for (int i = 0; i < count; i++)
            {
                float x = at[i].x - player.x, z = at[i].z - player.z;
                if (x * x + z * z > reach) continue;
                if (inFront && x * facing.x + z * facing.z <= 0f) continue;
                // The second pass applies the same filter in the same order as the first, so it
                // lands on the wanted-th match.
                if (wanted-- == 0) return i;
            }
            return nearest;
        }

        /// <summary>`metres` ahead of the player along the flat direction toward the foe;
        /// `fallback` is used when that direction is too short, and the player's own
        /// position when both are.</summary>
        public static Vector3 AheadOf(Vector3 player, Vector3 towardFoe, Vector3 fallback, float metres)
        {
            towardFoe.y = 0f;
            // Below 0.1 m of flat length the fallback is used; below 0.01 m the player's own spot
            // is returned.
            if (towardFoe.sqrMagnitude < 0.01f)
            {
                towardFoe = fallback;
                towardFoe.y = 0f;
            }
            if (towardFoe.sqrMagnitude < 0.0001f) return player;
            return player + towardFoe.normalized * metres;
        }

        /// <summary>Whether a spot lies further than `keep` from the given point on the
        /// ground plane.</summary>
        public static bool Drifts(Vector3 spot, Vector3 ahead, float keep)
        {
            float x = spot.x - ahead.x, z = spot.z - ahead.z;
            // Strict >: a spot at exactly keep does not drift.
            return x * x + z * z > keep * keep;
        }
    }
}
