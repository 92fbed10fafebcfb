using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>
    /// The axe throwers of a raid: who carries an axe, when one may be thrown
    /// at the player, where it is aimed, and how many hit or narrowly miss.
    /// A <see cref="ThrowBudget"/> caps how many axes are in flight and how
    /// much damage they may deal in a stretch of battle.
    /// </summary>
    public class RaidThrowers
    {
        /// <summary>
        /// Seconds added to the wind-up when a throw is reserved against the budget.
        /// </summary>
        const float holdSafety = 1f;

        /// <summary>
        /// The shortest flight an axe is aimed for, and the slack added to a
        /// flight before the budget counts it as landed.
        /// </summary>
        const float flightMargin = 0.3f;
        /// <summary>
        /// The lerp weight is dt times this, capped at 1. At dt 0.02, velocity moves 20% towards
        /// the new sample, and at dt 0.1 or more the sample replaces it.
        /// </summary>
        const float velocitySmoothing = 10f;

        /// <summary>
        /// A move farther than this in one step is a teleport, not a walk:
        /// the player's velocity is zeroed rather than sampled from it.
        /// </summary>
        const float jumpStep = 5f;

        readonly RaidThrowData data;
        readonly Transform player;
        readonly Health playerHealth;
        readonly ThrowBudget budget;
        readonly ObjectPool<EnemyProjectile> pool;

        readonly EnemyProjectile[] flying;
        readonly Vector3[] origins;
        readonly float[] closest;
        readonly bool[] passed;
        readonly System.Action<Health> onHit;

        float carry;
        Vector3 velocity;
        Vector3 lastPosition;
        bool haveLast;

        public int Thrown { get; private set; }
        public int Hits { get; private set; }
        public int NearMisses { get; private set; }
        public int Denied { get; private set; }

        public RaidThrowData Data => data;

        public event System.Action<Vector3> PlayerHit;
        public event System.Action<Vector3> NearMissed;

        /// <summary>
        /// Xorshift never leaves zero, so the state starts nonzero. Every instance draws the same
        /// sequence.
        /// </summary>
        uint random = 2463534242u;

        public RaidThrowers(RaidThrowData data, EnemySpawner spawner,
            Transform player, Health playerHealth)
        {
            this.data = data;
            this.player = player;
            this.playerHealth = playerHealth;
            budget = new ThrowBudget(data.maxInFlight, data.minGap,
                data.burstWindow, data.burstShare);

            pool = spawner.ProjectilesOf(data.projectilePrefab);

            // Enough for every slot to launch, and one more for an axe that
            // has not yet been handed back.
            for (int i = 0; i < data.maxInFlight + 1; i++)
                pool.Add(Vector3.zero);

            // These arrays are indexed by the slot the budget hands out.
            flying = new EnemyProjectile[data.maxInFlight];
            origins = new Vector3[data.maxInFlight];
            closest = new float[data.maxInFlight];
            passed = new bool[data.maxInFlight];

            // One handler for every throw, so none is made per launch.
            onHit = HandleHit;
        }

        /// <summary>What an axe is worth: a share of the player's health.</summary>
        float Damage => data.damageShare * playerHealth.Max;

        /// <summary>
        /// Whether the next man carries an axe: the share accumulates, and one
        /// man carries each time it reaches a whole, with no random roll.
        /// </summary>
        public bool Carries()
        {
            carry += data.share;
            if (carry < 1f) return false;
            // With share 0.4, carry runs 0.4, 0.8, 1.2→0.2, 0.6, 1.0→0, so the 3rd and 5th men
            // carry.
            carry--;
            return true;
        }

        /// <summary>Whether the player stands where an axe would be thrown at them.</summary>
        public bool InRange(Vector3 from)
        {
            var sqr = (player.position - from).sqrMagnitude;
            return sqr >= data.minRange * data.minRange
                && sqr <= data.maxRange * data.maxRange;
        }

        /// <summary>Whether nothing stands between the thrower and its aim.</summary>
        public bool Sees(Vector3 from)
        {
            return !Physics.Linecast(from,
                player.position + Vector3.up * data.aimHeight,
                data.sight, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Whether a throw may be thrown at <paramref name="now"/>, as the
        /// budget decides. Returns the reserved slot, or -1 when the throw
        /// is denied.
        /// </summary>
        public int Reserve(float now)
        {
            if (playerHealth.IsDead)
                return -1;

            // The slot is held through the wind-up plus holdSafety, so it outlasts the time before
            // Release.
            var slot = budget.Reserve(now, Damage, playerHealth.Max, data.windUp + holdSafety);
            if (slot < 0) Denied++;
            return slot;
        }

        /// <summary>A reserved slot whose axe will not be thrown.</summary>
        public void Cancel(int slot) => budget.Free(slot);

        /// <summary>Throws the axe <see cref="Reserve"/> granted a slot for.</summary>
        public void Release(int slot, Vector3 origin)
        {
            // A denied Reserve gave -1, so nothing is thrown.
            if (slot < 0)
                return;

            // The slot is handed back, or a throw at a dead player would hold it.
            if (playerHealth.IsDead)
            {
                budget.Free(slot);
                return;
            }

            var target = player.position + Vector3.up * data.aimHeight;

            // How long the axe flies: the distance at the throw's speed, clamped.
            var flight = Mathf.Clamp(
                (target - origin).magnitude / data.projectileSpeed,
                flightMargin, 2.5f);

            var aim = ThrowAim.Point(
                target,
                velocity,
                flight,
                data.leadShare, data.aimError,
                Next(), Next());
            var launch = Lob.Velocity(origin, aim, flight, data.gravity);

            var weapon = pool.Get(origin, Quaternion.LookRotation(launch));
            weapon.Launch(launch, Damage, pool, data.gravity, onHit);

            flying[slot] = weapon;
            origins[slot] = origin;
            closest[slot] = float.PositiveInfinity;
            passed[slot] = false;

            // The budget counts the axe as landed flightMargin after its planned flight.
            budget.Launched(slot, Time.time, flight + flightMargin);
            Thrown++;
        }

        /// <summary>
        /// Takes the player's velocity over the step, and scans the throws in
        /// flight: each throw's closest approach to the player's chest, and a
        /// near miss once it has passed them.
        /// </summary>
        public void Tick(float dt)
        {
            var position = player.position;

            // The first tick only records the position. A zero dt is skipped so the sample never
            // divides by it.
            if (haveLast && dt > 0f)
            {
                // A jump is a teleport, not a step, and one sample of it
                // would throw the aim far off.
                velocity = (position - lastPosition).sqrMagnitude
                    > jumpStep * jumpStep
                    ? Vector3.zero
                    : Vector3.Lerp(velocity, (position - lastPosition) / dt,
                        Mathf.Min(1f, dt * velocitySmoothing));
            }

            lastPosition = position;
            haveLast = true;

            var chest = position + Vector3.up * data.aimHeight;
            // Squared, to compare with the squared distances below without a root.
            var near = data.nearMissDistance * data.nearMissDistance;

            for (int i = 0; i < flying.Length; i++)
            {
                var weapon = flying[i];

                if (weapon == null)
                    continue;

                // An inactive axe has been handed back to the pool, so its flight is over and its
                // slot is freed.
                if (!weapon.gameObject.activeSelf)
                {
                    // An axe that came to rest without striking the player
                    // still passed them if its closest approach was inside
                    // the near miss.
                    if (!passed[i] && closest[i] < near)
                        Pass(i, weapon.transform.position);

                    End(i);
                    continue;
                }

                var sqr = (weapon.transform.position - chest).sqrMagnitude;

                // While the axe still nears the chest, its approach is tracked. The first step
                // farther away means it has passed.
                if (sqr <= closest[i])
                {
                    closest[i] = sqr;
                    continue;
                }

                // Its closest approach has gone: the axe passed the player at
                // arm's length if it came inside the near miss.
                if (!passed[i] && closest[i] < near)
                    Pass(i, weapon.transform.position);
            }
        }

        /// <summary>
        /// An axe passed the player at arm's length. One per flight.
        /// </summary>
        void Pass(int slot, Vector3 at)
        {
            passed[slot] = true;
            NearMisses++;
            NearMissed?.Invoke(at);
        }

        void End(int slot)
        {
            budget.Free(slot);
            flying[slot] = null;
        }

        /// <summary>
        /// Health's hit relay carries only the target, so the axe taken to
        /// have struck is the one in flight nearest the player's chest.
        /// </summary>
        void HandleHit(Health health)
        {
            // Hits on any other Health are ignored.
            if (health != playerHealth)
                return;

            var slot = Nearest();

            if (slot < 0)
                return;

            // A player who cannot be hurt takes the axe as a near miss, and
            // the budget spends nothing on it.
            if (playerHealth.Unhurtable)
            {
                if (!passed[slot])
                    Pass(slot, flying[slot].transform.position);
            }
            else
            {
                budget.Struck(Time.time, Damage);
                Hits++;
                // One reaction per throw.
                passed[slot] = true;
                PlayerHit?.Invoke(origins[slot]);
            }

            // The slot is freed whether the axe struck or was taken as a near miss.
            End(slot);
        }

        int Nearest()
        {
            var slot = -1;
            var best = float.PositiveInfinity;
            var chest = player.position + Vector3.up * data.aimHeight;

            for (int i = 0; i < flying.Length; i++)
            {
                if (flying[i] == null)
                    continue;

                var sqr = (flying[i].transform.position - chest).sqrMagnitude;

                if (sqr < best)
                {
                    best = sqr;
                    slot = i;
                }
            }

            return slot;
        }

        float Next()
        {
            random ^= random << 13;
            random ^= random >> 17;
            random ^= random << 5;
            // The low 24 bits over 2^24 give a value in [0, 1), with every step exact in a float.
            return (random & 0xFFFFFF) / (float)0x1000000;
        }
    }
}
