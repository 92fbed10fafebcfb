using System.Collections.Generic;

using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>
    /// Owns the enemy pools and the corpse yard, so none of that sits in
    /// <see cref="StageDirector"/>.
    /// </summary>
    public class EnemySpawner
    {
        /// <summary>
        /// Both limits go to the CorpseYard as they stand.
        /// </summary>
        public const int MostCorpses = 40;
        public const int LyingCorpses = 32;

        public Faction Own { get; }
        public Faction Opponents { get; }
        public Combatant Player { get; }

        /// <summary>How many the yard is keeping, for the director's count.</summary>
        public int Corpses => corpses.Count;

        public PlayerController PlayerBody
        {
            get
            {
                if (playerBody != null)
                {
                    return playerBody;
                }

                // Looked up once and kept.
                return playerBody = Player.Transform.GetComponent<PlayerController>();
            }
        }

        public float TurnWithin { get; set; }
        public float TurnMargin { get; set; }

        /// <summary>
        /// The voice a man speaks with.
        /// </summary>
        public VoiceBank Voices { get; set; }

        private readonly Transform parent;
        private readonly CorpseYard<Enemy> corpses;

        private readonly Dictionary<Enemy, ObjectPool<Enemy>> enemyPools = new Dictionary<Enemy, ObjectPool<Enemy>>();
        /// <summary>
        /// Keyed by data, so two kinds sharing one projectile prefab still get separate pools.
        /// </summary>
        private readonly Dictionary<EnemyData, ObjectPool<EnemyProjectile>> projectilePools = new Dictionary<EnemyData, ObjectPool<EnemyProjectile>>();
        private readonly Dictionary<EnemyProjectile, ObjectPool<EnemyProjectile>> prefabPools = new Dictionary<EnemyProjectile, ObjectPool<EnemyProjectile>>();

        private float ringTurn;
        private PlayerController playerBody;
        /// <summary>
        /// The frame on which each kind was last refused.
        /// </summary>
        private readonly Dictionary<Enemy, int> noRoomAt = new Dictionary<Enemy, int>(16);

        public EnemySpawner(Transform parent, Faction own, Faction opponents, Combatant player)
        {
            this.parent = parent;
            Own = own;
            Opponents = opponents;
            Player = player;
            // The yard calls back into this spawner through these four.
            corpses = new CorpseYard<Enemy>(
                MostCorpses, LyingCorpses,
                KindOf, IsSinking, Sink, TakeAway);
        }

        /// <summary>
        /// Where round the ring the next man settles, stepping by the golden
        /// ratio so that successive men spread out.
        /// </summary>
        /// <remarks>
        /// Returning 0..1 rather than degrees; the caller knows its own
        /// arithmetic.
        /// </remarks>
        public float NextRingRoll()
        {
            // Golden ratio.
            ringTurn += 0.618034f;
            // The wrap keeps the roll in 0..1: 0.618, 0.236, 0.854, 0.472 and so on.
            if (ringTurn >= 1f)
            {
                ringTurn--;
            }

            return ringTurn;
        }

        /// <summary>
        /// Takes a man from the pool, handing over a corpse from the yard
        /// first when none is waiting.
        /// </summary>
        public Enemy Spawn(EnemyData data, Vector3 position, Quaternion rotation, System.Action<Enemy> onDied)
        {
            ObjectPool<Enemy> pool = PoolOf(data.prefab);

            // A corpse is handed over only where there is not a free man
            // instead, so on a quiet site the dead men stay where they fell.
            if (pool.Waiting == 0)
            {
                corpses.Take(data.prefab);
            }

            Enemy enemy = pool.Get(position, rotation);
            // Must follow Get, which only places the body.
            enemy.Spawn(data, this, onDied);
            return enemy;
        }

        public void Release(Enemy enemy)
        {
            // Out of the yard first, so a released man is never later sunk or taken away from it.
            corpses.Remove(enemy);
            // A man whose prefab never went through PoolOf has no pool here, and the lookup
            // throws.
            enemyPools[enemy.Data.prefab].Release(enemy);
        }

        public void Fell(Enemy enemy)
        {
            corpses.Add(enemy);
        }

        public void Revived(Enemy enemy)
        {
            corpses.Remove(enemy);
        }

        /// <summary>
        /// Whether a man of this kind can be let up now.
        /// </summary>
        public bool CanComeUp(EnemyData data)
        {
            Enemy kind = data.prefab;

            if (PoolOf(kind).Waiting > 0)
            {
                return true;
            }
            // Settled once per frame for each kind.
            int frame = Time.frameCount;
            // Once refused in a frame, the same kind is refused again without touching the yard,
            // so many callers in one frame sink at most one corpse.
            if (noRoomAt.TryGetValue(kind, out int at) && at == frame)
            {
                return false;
            }

            // With no corpse of this kind held, the man is let up.
            if (corpses.CountOf(kind, out int lying) == 0)
            {
                return true;
            }

            // Corpses are held, but the count out is zero, so one is set sinking to make room;
            // this time the kind still waits.
            if (lying == 0)
            {
                corpses.Sink(kind, 1);
            }

            noRoomAt[kind] = frame;
            return false;
        }

        /// <summary>
        /// Sinks a corpse for every man of a kind about to exceed how many of
        /// that kind the pool has waiting.
        /// </summary>
        public void MakeRoom(EnemyData[] types, int count)
        {
            // Only the first count entries of types are read, so count must not exceed its length.
            // Kinds with no pool yet are skipped. With 5 due and 2 waiting, 3 are sunk.
            foreach (KeyValuePair<Enemy, ObjectPool<Enemy>> pool in enemyPools)
            {
                int due = 0;
                for (int i = 0; i < count; i++)
                {
                    if (types[i].prefab == pool.Key)
                    {
                        due++;
                    }
                }

                if (due > pool.Value.Waiting)
                {
                    corpses.Sink(pool.Key, due - pool.Value.Waiting);
                }
            }
        }

        public void Add(Enemy prefab, Vector3 position)
        {
            PoolOf(prefab).Add(position);
        }

        public void Reserve(Enemy prefab, int count)
        {
            PoolOf(prefab).Reserve(count);
        }

        private ObjectPool<Enemy> PoolOf(Enemy prefab)
        {
            if (!enemyPools.TryGetValue(prefab, out ObjectPool<Enemy> pool))
            {
                pool = new ObjectPool<Enemy>(prefab, parent, 0);
                enemyPools.Add(prefab, pool);
            }

            return pool;
        }

        public ObjectPool<EnemyProjectile> ProjectilesFor(EnemyData data)
        {
            if (!projectilePools.TryGetValue(data, out ObjectPool<EnemyProjectile> pool))
            {
                pool = new ObjectPool<EnemyProjectile>(data.projectilePrefab, parent, 0);
                projectilePools.Add(data, pool);
            }

            return pool;
        }

        /// <summary>
        /// A pool keyed by the prefab itself, for throws not tied to
        /// <see cref="EnemyData"/>.
        /// </summary>
        public ObjectPool<EnemyProjectile> ProjectilesOf(EnemyProjectile prefab)
        {
            if (!prefabPools.TryGetValue(prefab, out ObjectPool<EnemyProjectile> pool))
            {
                pool = new ObjectPool<EnemyProjectile>(prefab, parent, 0);
                prefabPools.Add(prefab, pool);
            }

            return pool;
        }

        private static object KindOf(Enemy enemy)
        {
            return enemy.Data.prefab;
        }

        private static bool IsSinking(Enemy enemy)
        {
            return enemy.Sinking;
        }

        private static void Sink(Enemy enemy)
        {
            enemy.Sink();
        }

        /// <summary>
        /// Sinks, then goes back through the same pool lookup that Release uses.
        /// </summary>
        private void TakeAway(Enemy enemy)
        {
            enemy.Sink();
            enemyPools[enemy.Data.prefab].Release(enemy);
        }
    }
}
