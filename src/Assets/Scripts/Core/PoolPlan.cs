using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace ChainmailAndLead
{
    /// <summary>
    /// Grows the battle's object pools to the size they will reach, the counts
    /// the BattleData decides the field will hold: instantiated a few per
    /// frame, before the battle runs.
    /// </summary>
    public class PoolPlan
    {
        const int axesInFlight = 3;
        const int growPerFrame = 2;

        readonly BattleData data;
        readonly EnemySpawner spawner;
        readonly ObjectPool<Ally> allyPool;

        readonly List<Growth> growths = new List<Growth>();
        int growing;

        public PoolPlan(BattleData data, EnemySpawner spawner,
            ObjectPool<Ally> allyPool)
        {
            this.data = data;
            this.spawner = spawner;
            this.allyPool = allyPool;
        }

        public void Plan(Vector3 anchor, List<Enemy> inScene,
            Vector3 line, int allEnglish, int englishMade,
            IReadOnlyList<Enemy> squad = null)
        {
            // Pooled objects are made at the nearest navmesh spot within 10 units of the anchor,
            // or at the anchor itself when none is found.
            var at = NavMesh.SamplePosition(anchor, out var hit, 10f, NavMesh.AllAreas)
                ? hit.position
                : anchor;

            // Each thrower may have three axes in flight at once, so each
            // projectile pool holds three per thrower at the busiest point.
            {
                var throwers = new Dictionary<EnemyData, int>();
                // KeepMost takes each kind's largest count over the points, so two kinds' counts
                // may come from different points.
                MostThrowersAtOnePoint(data.points, throwers);

                // A raid counts every thrower on the field.
                if (data.raidSize > 0)
                    AllThrowers(data.points, throwers);

                // The encounter's throwers are added on top of the per-point or field count, not
                // compared against it.
                if (data.throwers != null)
                    Add(throwers, data.throwers.thrower, data.throwers.count);

                foreach (var thrower in throwers)
                {
                    var weapons = spawner.ProjectilesFor(thrower.Key);
                    // With 4 throwers of one kind, that kind's projectile pool reserves 12.
                    var reserve = thrower.Value * axesInFlight;
                    weapons.Reserve(reserve);
                    // The closure captures this loop's weapons and at. Each Grow call adds one
                    // until left reaches zero.
                    growths.Add(new Growth { add = () => weapons.Add(at), left = reserve });
                }
            }

            // Who stands at one point at the most, of every kind.
            var most = new Dictionary<Enemy, int>();
            MostAtOnePoint(data.points, most);

            // A raid's men may gather from the whole field, up to its field cap.
            if (data.raidSize > 0)
                AllAtOnce(data.points, data.raidFieldCap, most);

            // An encounter's throwers add their own count.
            if (data.throwers != null)
                Add(most, data.throwers.thrower.prefab, data.throwers.count);

            // A raid's heavies get a pool of their own size.
            if (data.raidSize > 0 && data.raidHeavy != null)
                Add(most, data.raidHeavy.prefab, data.raidHeavyPool);

            foreach (var kind in most)
            {
                var prefab = kind.Key;
                // Room for a last stand on top of the most at one point.
                var reserve = kind.Value + Mathf.Min(data.lastStand, kind.Value);
                // Men already in the scene or in the squad count against the reserve, so only the
                // shortfall is made. A zero or negative left is skipped by Grow.
                var standing = 0;
                for (int i = 0; i < inScene.Count; i++)
                {
                    if (inScene[i].Data.prefab == prefab)
                        standing++;
                }

                // The relief squad is out of the scene, but its men count as
                // standing too.
                for (int i = 0; squad != null && i < squad.Count; i++)
                {
                    if (squad[i].Data.prefab == prefab)
                        standing++;
                }

                // The spawner reserves the whole figure, even though only the shortfall is
                // instantiated.
                spawner.Reserve(prefab, reserve);
                growths.Add(new Growth
                {
                    add = () => spawner.Add(prefab, at), left = reserve - standing,
                });
            }

            // The English have no spawner: one ally per man that will ever
            // march, less those already made.
            allyPool.Reserve(allEnglish);
            // Zero or negative when every Englishman has already been made, and Grow then skips
            // it.
            growths.Add(new Growth { add = () => allyPool.Add(line), left = allEnglish - englishMade });
        }

        public bool Ready
        {
            get
            {
                // Growths before the current one are already spent, so only the rest are checked.
                for (int i = growing; i < growths.Count; i++)
                {
                    if (growths[i].left > 0) return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Instantiates a few pooled objects per call, so the pools fill
        /// across frames rather than all at once.
        /// </summary>
        public void Grow()
        {
            int done = 0;
            // At most growPerFrame objects are made per call. Skipping a spent growth does not
            // count towards that limit.
            while (done < growPerFrame && growing < growths.Count)
            {
                var growth = growths[growing];

                if (growth.left <= 0)
                {
                    growing++;
                    continue;
                }

                growth.add();
                growth.left--;
                // Growth is a struct, so the decremented copy must be written back, or left would
                // never fall.
                growths[growing] = growth;
                done++;
            }
        }

        /// <summary>
        /// The most of each kind standing at any one point: the men of a
        /// point's companies, captains
        /// among them.
        /// </summary>
        public static void MostAtOnePoint(BattleData.Point[] points,
            Dictionary<Enemy, int> most)
        {
            var here = new Dictionary<Enemy, int>();

            foreach (var point in points)
            {
                // here holds one point at a time, and most keeps the largest seen.
                here.Clear();

                foreach (var company in point.companies)
                {
                    var troops = company.troops;

                    if (troops.captain != null)
                        Add(here, troops.captain.prefab, 1);

                    if (troops.groups == null) continue;

                    foreach (var group in troops.groups)
                        Add(here, group.enemy.prefab, group.count);
                }

                KeepMost(here, most);
            }
        }

        /// <summary>
        /// The most of each axe-thrower kind standing at any one point,
        /// captains included.
        /// </summary>
        public static void MostThrowersAtOnePoint(BattleData.Point[] points,
            Dictionary<EnemyData, int> most)
        {
            var here = new Dictionary<EnemyData, int>();

            foreach (var point in points)
            {
                here.Clear();

                foreach (var company in point.companies)
                {
                    var troops = company.troops;

                    if (troops.captain != null && troops.captain.projectilePrefab != null)
                        Add(here, troops.captain, 1);

                    if (troops.groups == null) continue;

                    foreach (var group in troops.groups)
                    {
                        if (group.enemy.projectilePrefab != null)
                            Add(here, group.enemy, group.count);
                    }
                }

                KeepMost(here, most);
            }
        }

        /// <summary>
        /// Each kind's count across the whole field, capped at
        /// <paramref name="cap"/>, kept where it is larger than the most
        /// already known.
        /// </summary>
        public static void AllAtOnce(BattleData.Point[] points, int cap,
            Dictionary<Enemy, int> most)
        {
            var field = new Dictionary<Enemy, int>();

            foreach (var point in points)
            {
                foreach (var company in point.companies)
                {
                    var troops = company.troops;

                    if (troops.captain != null)
                        Add(field, troops.captain.prefab, 1);

                    if (troops.groups == null) continue;

                    foreach (var group in troops.groups)
                        Add(field, group.enemy.prefab, group.count);
                }
            }

            foreach (var kind in field)
            {
                var capped = Mathf.Min(kind.Value, cap);
                // This only raises a kind's count. A field total smaller than one point's count
                // leaves that count alone.
                if (!most.TryGetValue(kind.Key, out var known) || capped > known)
                    most[kind.Key] = capped;
            }
        }

        public static void AllThrowers(BattleData.Point[] points,
            Dictionary<EnemyData, int> most)
        {
            var field = new Dictionary<EnemyData, int>();

            foreach (var point in points)
            {
                foreach (var company in point.companies)
                {
                    var troops = company.troops;

                    if (troops.captain != null && troops.captain.projectilePrefab != null)
                        Add(field, troops.captain, 1);

                    if (troops.groups == null) continue;

                    foreach (var group in troops.groups)
                    {
                        if (group.enemy.projectilePrefab != null)
                            Add(field, group.enemy, group.count);
                    }
                }
            }

            foreach (var kind in field)
            {
                if (!most.TryGetValue(kind.Key, out var known) || kind.Value > known)
                    most[kind.Key] = kind.Value;
            }
        }

        static void Add<T>(Dictionary<T, int> counts, T key, int count)
        {
            // A missing key reads as 0, so the first Add of a kind sets it to count.
            counts.TryGetValue(key, out var known);
            counts[key] = known + count;
        }

        static void KeepMost<T>(Dictionary<T, int> here, Dictionary<T, int> most)
        {
            foreach (var kind in here)
            {
                if (!most.TryGetValue(kind.Key, out var known) || kind.Value > known)
                    most[kind.Key] = kind.Value;
            }
        }

        struct Growth
        {
            public Action add;
            public int left;
        }
    }
}
