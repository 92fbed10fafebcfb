using System.Collections.Generic;
using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>
    /// One side of the fight: the men counted in it, and what the other side and its own ask of
    /// them - who is nearest, who has room to be fought, how many stand about a point. A man is
    /// in it from Add to Remove, and only then alive to anyone (Combatant.InFaction).
    /// </summary>
    public class Faction
    {
        private readonly List<Combatant> men = new List<Combatant>();
        private float[] nearness = new float[0];

        public void Reserve(int capacity)
        {
            if (men.Capacity < capacity)
                men.Capacity = capacity;
        }

        public void Add(Combatant man)
        {
            if (man.InFaction)
                return;

            man.InFaction = true;
            men.Add(man);
        }

        public void Remove(Combatant man)
        {
            if (!men.Remove(man))
                return;

            man.InFaction = false;
        }

        /// <summary>
        /// The nearest foe within reach. With slots, one whose places are all taken is passed over;
        /// so is the snubbed man. A man of the village takes only the village's own; one who
        /// reaches everyone takes none of them, so the village keeps its own fight.
        /// </summary>
        public Combatant Nearest(Vector3 position, float reach, bool usesSlots, bool reachesEveryone,
            Combatant snubbed, bool ofVillage)
        {
            return Find(position, reach, usesSlots, reachesEveryone, snubbed, ofVillage);
        }

        /// <summary>
        /// The nearest foe within reach whether or not he has a place free: a man with nobody to
        /// fight joins the crowd about him.
        /// </summary>
        public Combatant NearestCrowd(Vector3 position, float reach, bool ofVillage)
        {
            return Find(position, reach, false, true, null, ofVillage);
        }

        /// <summary>
        /// The nearest comrade within reach who stands in the ranks paired off with a foe and has
        /// nobody behind him yet.
        /// </summary>
        public Combatant NearestToBack(Vector3 position, float reach, Combatant self)
        {
            Combatant best = null;
            float bestSqr = reach * reach;
            foreach (Combatant man in men)
            {
                Targeting fight = man.Targeting;
                if (man == self || !man.IsAlive || fight == null || !fight.InRanks || !fight.Paired
                    || fight.Second != null)
                    continue;

                float sqr = (man.Transform.position - position).sqrMagnitude;
                if (sqr < bestSqr)
                {
                    best = man;
                    bestSqr = sqr;
                }
            }

            return best;
        }

        public int CountWithin(Vector3 at, float radius, Combatant except = null)
        {
            int count = 0;
            float limit = radius * radius;
            foreach (Combatant man in men)
                if (man != except && man.IsAlive && (man.Transform.position - at).sqrMagnitude < limit)
                    count++;
            return count;
        }

        public bool NearestLiving(Vector3 at, float reach, out Vector3 position)
        {
            Combatant man = Find(at, reach, false, false, null, false);
            position = man != null ? man.Transform.position : at;
            return man != null;
        }

        /// <summary>
        /// The living within the radius, but for the one given, nearest first, as many as the
        /// results hold; says how many were written.
        /// </summary>
        public int NearestPositions(Vector3 at, float radius, Vector3[] results, Transform except)
        {
            if (nearness.Length < results.Length)
                nearness = new float[results.Length];

            int found = 0;
            float limit = radius * radius;
            foreach (Combatant man in men)
            {
                if (!man.IsAlive || man.Transform == except)
                    continue;

                Vector3 spot = man.Transform.position;
                float sqr = (spot - at).sqrMagnitude;
                if (sqr >= limit)
                    continue;

                // When full, he goes in only in place of the furthest.
                int i = found;
                if (found == results.Length)
                {
                    if (found == 0 || sqr >= nearness[found - 1])
                        continue;
                    i--;
                }
                else
                    found++;

                for (; i > 0 && nearness[i - 1] > sqr; i--)
                {
                    nearness[i] = nearness[i - 1];
                    results[i] = results[i - 1];
                }

                nearness[i] = sqr;
                results[i] = spot;
            }

            return found;
        }

        private Combatant Find(Vector3 position, float reach, bool needsPlace, bool reachesEveryone,
            Combatant snubbed, bool ofVillage)
        {
            Combatant best = null;
            float bestSqr = reach * reach;
            foreach (Combatant man in men)
            {
                if (man == snubbed || !man.IsAlive || (needsPlace && !man.Slots.HasFree))
                    continue;
                if (ofVillage ? !man.Village : reachesEveryone && man.Village)
                    continue;

                float sqr = (man.Transform.position - position).sqrMagnitude;
                if (sqr < bestSqr)
                {
                    best = man;
                    bestSqr = sqr;
                }
            }

            return best;
        }
    }
}
