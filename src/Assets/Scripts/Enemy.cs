using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace ChainmailAndLead
{
    /// <summary>
    /// One enemy soldier. A behaviour reads its <see cref="EnemyData"/> and turns that into
    /// finding a foe, closing on him and striking or throwing, holding or leaving a post, or
    /// standing guard at a fixed spot when it cannot move.
    /// </summary>
    [RequireComponent(typeof(NavMeshAgent), typeof(Health))]
    public class Enemy : MonoBehaviour, ISoldierBody
    {
        private const float repathInterval = 0.25f;
        private const float aimHeight = 1f;
        private const float swingLead = 0.4f;
        private const float meleeReachHeight = 1.5f;

        private const float standingSpeed = 1f;
        private const float rearRepathDistance = 0.75f;
        private const float faceWithin = 2.5f;
        private const float rearStoppingDistance = 0.3f;
        private const float guardStoppingDistance = 0.1f;

        // How far across his lane a guard looks for its edges, and how far a milling spot may
        // be moved onto the navmesh.
        private const float laneSearch = 3f;
        private const float millSearch = 2f;

        // How far a ring spot may be moved onto the navmesh, how far it may end up from where
        // it was worked out, and how far it must move before the path is rebuilt.
        private const float ringGround = 3f;
        private const float ringSnap = 1.5f;
        private const float ringRepathDistance = 3f;
        private const float regroupArrived = 4f;

        // The time between one check of the line of sight and the next.
        private const float sightEvery = 0.25f;

        // How far short of a wall a flying corpse stops, how high above it the ground is looked
        // for, the slack below it, how far down a timed-out flight looks for ground, and the
        // slope above which a hit counts as a wall.
        private const float flightWall = 0.6f;
        private const float flightGroundLead = 1.5f;
        private const float flightGroundSlack = 0.05f;
        private const float flightFallSearch = 30f;
        private const float flightWallSlope = 0.7f;

        // What lines of sight and corpse flights stop on, and how far a guard's spot may be
        // moved onto the navmesh.
        private const int sightMask = 1;
        private const float laneGround = 2f;

        [SerializeField] private Transform throwPoint;

        /// <summary>
        /// The height above his feet a body without a throw point throws from.
        /// </summary>
        private const float carrierHandHeight = 1.5f;

        private NavMeshAgent agent;
        private Health health;
        private RaidThrowers raiders;
        private RaidThrowBrain throwBrain;
        private int throwSlot = -1;
        private EnemyBrain brain;
        private DisorderState disorder;
        private Vector3 millSpot;
        private GuardBrain guard;
        private EnemyData data;
        private EnemySpawner spawner;
        private Action<Enemy> onDied;

        private Collider[] colliders;
        private bool dying;
        private BulletBlocker shield;
        private float shieldLeft;
        private Combatant self;
        private Targeting targeting;
        private float repathTimer;
        private Vector3 lastSlot;
        private Vector3 post;
        private float rankGap;
        private int shovedShot = -1;
        private CorpseClock corpse;
        private CorpseFlight flight;
        private PlayerShove shoveBack;
        private float flightFromY;

        /// <summary>
        /// The height the body rests at once it lands, which the sinking works down from.
        /// </summary>
        private float lyingY;

        private float speed;
        private float stopping;
        private float damageFactor;

        private float lastHealth;
        private float hurtCryAt;
        /// <summary>
        /// The armour factor worked out for the last shot, read by the health change that follows.
        /// </summary>
        private float lastArmour;
        private bool heavyHit;
        private Vector3 shotAlong;
        private bool shotHead;
        private bool held;
        private int priority;
        private Vector3 guardSpot;
        private Vector3 guardLine;
        private float sentOffset;
        private float lookTimer;
        private int pressing;
        private bool alone;
        private bool usesAttackSlot;
        private bool swingStarted;
        private bool fallingBack;
        private bool routing;
        private Vector3 routSpot;
        private float routSpeed;
        private bool withdrawing;
        private bool demoralized;
        private float brokenStrike;
        private float brokenMiss;
        private bool holdsPost;
        private float regroupUntil;
        private bool lookingAt;
        private Vector3 lookPoint;
        private float sightTimer;
        private bool clearShot = true;

        /// <summary>
        /// The direction of the shot most recently taken by this man.
        /// </summary>
        public Vector3 LastShotAlong { get; private set; }
        /// <summary>
        /// The frame of that shot, so a test can ignore a shot left from a prior run.
        /// </summary>
        public int LastShotFrame { get; private set; } = -1;
        /// <summary>
        /// The direction of the shot that killed this body.
        /// </summary>
        public Vector3 KilledAlong { get; private set; }
        /// <summary>
        /// Whether the shot that killed this body was to the head.
        /// </summary>
        public bool KilledInHead { get; private set; }

        /// <summary>
        /// Whether the body is walking rather than running at the player.
        /// </summary>
        private bool guardWalking;
        public bool Guarding => guardWalking && !dying && !brain.Staggered && !routing && !withdrawing;
        /// <summary>
        /// Whether a man can throw at all: a dying, routing or staggered one does not.
        /// </summary>
        public bool CanThrow => !dying && !routing && !brain.Staggered;

        /// <summary>
        /// How much of a shot this man's armour lets through, remembered for the health change
        /// that follows.
        /// </summary>
        public float ArmourFactor(Vector3 shotDirection, float shotOriginY)
        {
            // This is kept in lastArmour for HandleHealthChanged. Where the armour no longer
            // stands, the factor is 1, so the whole shot goes through.
            return lastArmour = !FrontalArmour.Stands(data.armourFallsWithShield, data.shieldHealth, shieldLeft)
                ? 1f
                : FrontalArmour.Factor(transform.forward, shotDirection, shotOriginY, transform.position.y,
                    data.armouredDamage, data.armouredArc, data.underAngle);
        }

        /// <summary>
        /// Whether the next shot that goes home is a heavy one.
        /// </summary>
        public bool HeavyHit
        {
            set => heavyHit = value;
        }

        /// <summary>
        /// Keeps the direction of the shot about to go home, and whether it is to the head.
        /// </summary>
        public void ShotAlong(Vector3 along, bool head)
        {
            shotAlong = along;
            shotHead = head;
            LastShotAlong = along;
            LastShotFrame = Time.frameCount;
        }

        public bool Sinking => dying && corpse.Sinking;
        public bool SankEarly => dying && corpse.CutShort;

        public void Sink()
        {
            if (dying)
                corpse.SinkNow();
        }

        /// <summary>
        /// Takes damage off the shield, and reports whether this broke it.
        /// </summary>
        public bool HitShield(float damage)
        {
            // Only the hit that takes the shield to 0 or below reports a break. Later hits find it
            // empty and report false.
            if (shieldLeft <= 0f || damage <= 0f)
                return false;
            shieldLeft -= damage;
            if (shieldLeft > 0f)
                return false;
            shield.SetWhole(false);
            return true;
        }

        public bool ShieldBreakable => shieldLeft > 0f;

        public event Action SwingStarted;
        public event Action Killed;
        public event Action ShieldStruck;
        public event Action Staggered;

        public void ShieldTookBullet()
        {
            ShieldStruck?.Invoke();
        }

        public EnemyData Data => data;

        public Health Health => health;
        public bool KilledByPlayer { get; private set; }
        public bool OnlyPlayerCanKill { set => self.OnlyPlayerCanKill = value; }
        public bool LeftToPlayer { set => self.LeftToPlayer = value; }
        public float DamageFactor { set => damageFactor = value; }

        /// <summary>
        /// The time before which this body does not pick a new man.
        /// </summary>
        public float BrawlRepickAt { get; set; }
        public bool Fighting => targeting.Target != null || targeting.Backing != null;

        /// <summary>
        /// Whether this body stands to a post in a line.
        /// </summary>
        public bool HoldsPost => holdsPost;

        /// <summary>
        /// Whether this body has broken: weaker, and striking worse.
        /// </summary>
        public bool Demoralized => demoralized;

        public Combatant Unit => self;

        public Vector3 Post => post;

        public bool Routing => routing;
        public bool Withdrawing => withdrawing;
        /// <summary>
        /// The time at which the walk away begins, and the one by which the body is gone.
        /// </summary>
        public float WithdrawFrom { get; private set; }
        public float WithdrawBy { get; private set; }
        public bool InDisorder => disorder.Active;

        private void Awake()
        {
            agent = GetComponent<NavMeshAgent>();
            health = GetComponent<Health>();
            brain = new EnemyBrain();
            guard = new GuardBrain();
            disorder = new DisorderState();
            corpse = new CorpseClock();
            flight = new CorpseFlight();
            shoveBack = new PlayerShove();
            // Kept so a mobile body gets back the agent's own priority after it was used as a
            // guard.
            priority = agent.avoidancePriority;
            self = new Combatant(transform, health, new AttackSlots(Combatant.SoldierAttackers));
            targeting = new Targeting(self);
            colliders = GetComponentsInChildren<Collider>();
            shield = GetComponentInChildren<BulletBlocker>(true);
            if (shield != null)
                shield.Carry(this);
            health.Died += HandleDied;
            health.Changed += HandleHealthChanged;
        }

        private void OnDestroy()
        {
            health.Died -= HandleDied;
            health.Changed -= HandleHealthChanged;
        }

        private void OnDisable()
        {
            // A disabled body gives back his throw slot, leaves the fight and drops out of his
            // side's list.
            DisarmThrow();
            targeting.Leave();
            spawner?.Own.Remove(self);
        }

        public void Spawn(EnemyData data, EnemySpawner spawner, Action<Enemy> onDied)
        {
            DisarmThrow();
            // A body reused while still a corpse is reported to its old spawner before the spawner
            // is replaced and dying is cleared.
            if (dying) this.spawner.Revived(this);
            this.data = data;
            this.spawner = spawner;
            this.onDied = onDied;
            dying = false;
            flight.Land();
            shoveBack.Clear();
            shovedShot = -1;
            swingStarted = false;
            holdsPost = false;
            BrawlRepickAt = 0f;
            fallingBack = false;
            routing = false;
            withdrawing = false;
            guardWalking = false;
            demoralized = false;
            lookingAt = false;
            regroupUntil = 0f;
            damageFactor = 1f;
            disorder.Reset();

            foreach (Collider c in colliders)
                c.enabled = true;
            shieldLeft = data.shieldHealth;
            if (shield != null)
                shield.SetWhole(true);
            agent.enabled = true;
            self.Revive();
            brain.Reset(data, UnityEngine.Random.value, UnityEngine.Random.value,
                spawner.NextRingRoll());
            lastHealth = data.maxHealth;
            hurtCryAt = float.NegativeInfinity;
            LastShotFrame = -1;
            health.ResetTo(data.maxHealth);
            // Only melee bodies that do not ignore slots wait for an attack slot.
            usesAttackSlot = !data.ignoresAttackSlots && data.projectilePrefab == null;
            targeting.Reset(spawner.Opponents, usesAttackSlot);
            self.OnlyPlayerCanKill = false;
            self.LeftToPlayer = false;
            spawner.Own.Add(self);
            lastArmour = 1f;
            heavyHit = false;
            shotAlong = Vector3.zero;
            shotHead = false;
            KilledAlong = Vector3.zero;
            KilledInHead = false;

            bool standing = data.moveSpeed <= 0f;
            // A guard walks at walkSpeed when he shifts along his lane.
            speed = standing ? data.walkSpeed : data.moveSpeed;
            held = false;
            agent.speed = speed;
            agent.angularSpeed = data.turnSpeed;
            agent.updateRotation = !standing;
            // A body that cannot move takes the highest avoidance priority, so
            // other soldiers work round him.
            agent.avoidancePriority = standing ? 0 : priority;
            // Stopping at 0.8 of the attack range puts the body inside its reach. A range of 2.5
            // stops it at 2.
            stopping = standing ? guardStoppingDistance : data.attackRange * 0.8f;
            agent.stoppingDistance = stopping;
            // A random start within 0.25 seconds keeps bodies spawned together from repathing on
            // the same frame.
            repathTimer = UnityEngine.Random.value * repathInterval;
            // float.MaxValue in x marks "no destination set yet". TurnsOnPlayer reads it as such,
            // and it makes the first repath differ from any real spot.
            lastSlot = new Vector3(float.MaxValue, 0f, 0f);
            // The same spread is used for the sight checks.
            sightTimer = UnityEngine.Random.value * sightEvery;
            clearShot = true;

            // The rest applies only to guards: their lane is fixed from where they were spawned
            // and the way they face.
            if (!standing)
                return;

            guard.Reset(data);
            guardSpot = transform.position;
            guardLine = transform.forward;
            guardLine.y = 0f;
            guardLine.Normalize();
            // NaN is unequal to every value, so the first offset GuardBrain gives is always sent.
            sentOffset = float.NaN;
            lookTimer = 0f;
        }

        private void Update()
        {
            if (dying)
            {
                corpse.Tick(Time.deltaTime);
                if (corpse.Gone)
                {
                    spawner.Release(this);
                    return;
                }
                if (flight.Active)
                {
                    Fly();
                    return;
                }
                if (corpse.Sinking)
                {
                    var p = transform.position;
                    // The corpse sinks from the height it came to rest at.
                    p.y = lyingY - corpse.Depth;
                    transform.position = p;
                }
                return;
            }

            // agent.Move needs an agent on the navmesh.
            if (shoveBack.Active && agent.isOnNavMesh)
                agent.Move(shoveBack.Step(Time.deltaTime));

            // While winding up a throw the body is held and faces the player.
            bool throws = raiders != null && StepThrow(Time.deltaTime);
            brain.Recover(Time.deltaTime);
            Hold(brain.Staggered || throws);
            if (throws && !brain.Staggered)
                Face(spawner.Player.Transform.position);
            if (lookingAt && !brain.Staggered)
                Face(lookPoint);
            // Guards take their own path and never see disorder or milling.
            if (data.moveSpeed <= 0f)
            {
                UpdateGuard();
                return;
            }

            disorder.Tick(Time.deltaTime);
            if (disorder.TakeMill())
                Mill();
            guardWalking = false;
            if (brain.Restless && targeting.Relieve())
                brain.Calm();
            else if (brain.GivesUp(targeting.Target, targeting.Paired))
                targeting.GiveUp();
            // Regrouping lasts until the timer ends or the body comes within 4 of his post.
            bool regrouping = Time.time < regroupUntil && FlatDistance(post) > regroupArrived;
            // A posted body looks for foes from his post. Falling back, regrouping and volley
            // throwers pass a reach of 0.
            targeting.Tick(
                holdsPost ? post : transform.position,
                Time.deltaTime,
                fallingBack || regrouping || data.volleyThrower ? 0f : brain.Reach(holdsPost));
            // A foe who strays too far from the post is let go.
            if (holdsPost && targeting.Target != null && brain.Strays(FlatDistance(targeting.Target.Transform.position, post)))
                targeting.LetGo();
            Combatant target = targeting.Target;
            if (target == null && !holdsPost)
                return;

            bool hasTarget = target != null;
            Vector3 offset = hasTarget ? target.Transform.position - transform.position : Vector3.zero;
            float distance = offset.magnitude;
            bool ranged = data.projectilePrefab != null;
            // A ranged body needs a line of sight; with no target it counts as clear. A melee body
            // needs the height gap under 1.5.
            bool clear = ranged ? !hasTarget || ClearShot(target, distance) : Mathf.Abs(offset.y) < meleeReachHeight;

            // The attack slot is asked for only while the foe is within range and clear.
            bool mayStrike = !usesAttackSlot || targeting.UpdateSlot(hasTarget && clear && distance <= data.attackRange);
            bool stood = agent.velocity.sqrMagnitude < standingSpeed * standingSpeed;
            bool struck = brain.Tick(hasTarget, distance, clear, Time.deltaTime, mayStrike, stood);
            // SwingStarted fires once per swing, 0.4 seconds before the strike. It is rearmed
            // after the strike, or when the swing is lost to a stagger, leaving Attack, or losing
            // the slot.
            if (struck || !mayStrike || brain.Current != EnemyBrain.State.Attack || brain.Staggered)
                swingStarted = false;
            else if (!swingStarted && brain.TimeToStrike <= swingLead)
            {
                swingStarted = true;
                SwingStarted?.Invoke();
            }
            if (brain.Staggered)
                return;

            if (brain.Current != EnemyBrain.State.Attack)
            {
                if (targeting.Backing != null)
                {
                    StandBehind();
                    return;
                }
                var mark = target;
                SetStopping(data.attackRange * 0.8f);
                bool charging = brain.Current == EnemyBrain.State.Chase && mark == spawner.Player;
                // Walking guard is weighed only while charging the player. Otherwise an infinite
                // distance is passed.
                guardWalking = EnemyBrain.Guards(data.guardWalkWithin,
                    charging ? FlatDistance(mark.Transform.position) : Mathf.Infinity,
                    charging, brain.Staggered, routing || withdrawing);
                SetSpeed(routing
                    ? routSpeed
                    : (guardWalking
                        ? Mathf.Min(data.walkSpeed, data.moveSpeed)
                        : brain.Pace(FlatDistance(lastSlot))) * disorder.SpeedScale);
                repathTimer -= Time.deltaTime;
                if (repathTimer > 0f)
                    return;

                repathTimer = repathInterval;
                // A body already hunting the player lets him go here. Otherwise he is set on the
                // player.
                if (TurnsOnPlayer(mark))
                {
                    regroupUntil = 0f;
                    if (targeting.Hunts(spawner.Player))
                        targeting.LetGo();
                    else
                        GoForPlayer();
                }
                else if (brain.Current == EnemyBrain.State.Chase)
                {
                    var at = mark.Transform.position;
                    // Only the player is ringed, and not by a body walking guard.
                    var slot = mark == spawner.Player && !guardWalking ? Encircled(at) : at;
                    // Chasing the man himself goes by ChasePath. A ring spot is resent on arrival,
                    // or once it has moved more than 3. lastSlot changes only when SetDestination
                    // succeeds, so a failure is retried at the next repath.
                    if ((slot == at
                            ? ChasePath.Repaths(at, lastSlot, Arrived())
                            : Arrived() || FlatDistance(slot, lastSlot) > ringRepathDistance)
                        && agent.SetDestination(slot))
                        lastSlot = slot;
                }
                else
                {
                    // Routing comes before milling, and milling before the post.
                    var spot = routing ? routSpot : disorder.Active ? millSpot : post;
                    // The same spot is not sent twice.
                    if (lastSlot != spot && agent.SetDestination(spot))
                        lastSlot = spot;
                }
            }
            else
            {
                var face = offset;
                face.y = 0f;
                // LookRotation needs a non-zero direction.
                if (face.sqrMagnitude > 0.0001f)
                    transform.rotation = Quaternion.RotateTowards(transform.rotation,
                        Quaternion.LookRotation(face), data.turnSpeed * Time.deltaTime);
                if (struck)
                    Attack(target);
            }
        }

        /// <summary>
        /// Sends a dead body flying, cutting its flight short of any wall in its way.
        /// </summary>
        public void Launch(Vector3 velocity, float gravity, float spin, float flightMax)
        {
            if (!dying)
                return;
            var across = velocity;
            across.y = 0f;
            // Reach is how far the body would travel flat over its whole flight. The ray starts at
            // aim height and runs 0.6 past that reach. Only hits whose normal has y under 0.7
            // count as walls; flatter ground does not cut the flight. The reach check also keeps
            // the divide by the flat speed away from zero.
            float reach = across.magnitude * CorpseFlight.Airtime(velocity, gravity);
            if (reach > 0.01f
                && Physics.Raycast(transform.position + Vector3.up * aimHeight, across / across.magnitude,
                    out RaycastHit hit, reach + flightWall, sightMask, QueryTriggerInteraction.Ignore)
                && hit.normal.y < flightWallSlope)
            {
                // The cut scales only the flat speed and leaves the rise and fall alone, so the
                // flight time stays the same and the body lands 0.6 short of the wall. For
                // example, a reach of 5 with a wall at 3.6 gives (3.6 - 0.6) / 5 = 0.6, and the
                // body lands 3 away. A wall nearer than 0.6 clamps the cut to 0, and the body
                // drops straight down.
                float cut = Mathf.Clamp01((hit.distance - flightWall) / reach);
                velocity.x *= cut;
                velocity.z *= cut;
            }
            flightFromY = transform.position.y;
            flight.Begin(velocity, gravity, spin, flightMax);
        }

        /// <summary>
        /// Pushes the body back along a shot, once per shot.
        /// </summary>
        public void Shove(int shot, Vector3 along, float distance, float seconds)
        {
            if (dying || shot == shovedShot)
                return;
            shovedShot = shot;
            // && binds tighter than ||. A guard is never shoved, and a body with no shield is
            // shoved only when his data gives a shove distance. shovedShot is already set above,
            // so a skipped shot is not tried again.
            if (shield == null && data.shoveDistance <= 0f || data.moveSpeed <= 0f)
                return;
            shoveBack.Begin(Time.time, along, distance, seconds, 0f, 0f);
        }

        private void Fly()
        {
            float dt = Time.deltaTime;
            var at = transform.position + flight.Advance(dt);
            bool landed = false;
            // The ray starts 1.5 above the body and reaches 0.05 below it. Ground counts while the
            // body is falling, or when it rises above the body, as it does when climbing into a
            // slope.
            if (Physics.Raycast(at + Vector3.up * flightGroundLead, Vector3.down, out RaycastHit ground,
                    flightGroundLead + flightGroundSlack, sightMask, QueryTriggerInteraction.Ignore)
                && (flight.Descending || ground.point.y > at.y))
            {
                at.y = ground.point.y;
                landed = true;
            }
            else if (flight.TimedOut)
            {
                // A flight that runs out of time looks 30 down for ground. Failing that, it lands
                // at the height it was launched from.
                at.y = Physics.Raycast(at + Vector3.up * flightGroundLead, Vector3.down, out RaycastHit below,
                    flightFallSearch, sightMask, QueryTriggerInteraction.Ignore)
                    ? below.point.y
                    : flightFromY;
                landed = true;
            }
            transform.SetPositionAndRotation(at,
                Quaternion.AngleAxis(flight.Spin * dt, Vector3.up) * transform.rotation);
            if (!landed)
                return;
            flight.Land();
            lyingY = at.y;
        }

        private bool ClearShot(Combatant target, float distance)
        {
            // Beyond attack range the shot counts as clear without casting. Within it, the result
            // is cached for 0.25 seconds.
            if (distance > data.attackRange)
                return true;
            sightTimer -= Time.deltaTime;
            if (sightTimer > 0f)
                return clearShot;
            sightTimer = sightEvery;
            clearShot = !Physics.Linecast(throwPoint.position, target.Transform.position + Vector3.up * aimHeight,
                sightMask, QueryTriggerInteraction.Ignore);
            return clearShot;
        }

        /// <summary>
        /// A body that cannot move keeps his post: he strikes at a foe within reach, throws at
        /// the player in range, and shifts along his lane as GuardBrain asks.
        /// </summary>
        private void UpdateGuard()
        {
            float dt = Time.deltaTime;
            var at = transform.position;
            targeting.Tick(at, dt, data.attackRange);
            Combatant target = targeting.Target;
            var toTarget = target != null ? target.Transform.position - at : Vector3.zero;
            float distance = toTarget.magnitude;
            bool inReach = target != null && distance <= data.attackRange && Mathf.Abs(toTarget.y) < meleeReachHeight;

            lookTimer -= dt;
            if (lookTimer <= 0f)
            {
                lookTimer = 0.2f;
                // The counts are refreshed every 0.2 seconds, not every frame.
                pressing = spawner.Opponents.CountWithin(at, GuardBrain.PressWithin, spawner.Player);
                alone = spawner.Opponents.CountWithin(at, GuardBrain.NearWithin, spawner.Player) == 0;
            }

            Combatant player = spawner.Player;
            var toPlayer = player.Transform.position - at;
            toPlayer.y = 0f;
            var facing = transform.forward;
            facing.y = 0f;
            // The throw range is checked on the flat offset, and only against a living player.
            bool playerInRange = player.IsAlive && toPlayer.sqrMagnitude <= data.throwRange * data.throwRange;
            bool staggered = brain.Staggered;
            GuardBrain.Throw thrown = guard.Tick(dt, inReach, pressing, alone, playerInRange && !staggered,
                Vector3.Angle(facing, toPlayer));

            bool fights = inReach && guard.Face == GuardBrain.Facing.Foe;
            // A guard always counts as clear, free to strike and standing.
            bool struck = brain.Tick(fights, distance, true, dt, true, true);
            if (struck || !fights || brain.Current != EnemyBrain.State.Attack || staggered)
                swingStarted = false;
            else if (!swingStarted && brain.TimeToStrike <= swingLead)
            {
                swingStarted = true;
                SwingStarted?.Invoke();
            }

            // A thrown weapon's wind-up raises SwingStarted as well.
            if (thrown == GuardBrain.Throw.WindUp)
                SwingStarted?.Invoke();
            else if (thrown == GuardBrain.Throw.Release)
                Throw(player, data.throwDamage * damageFactor);

            var face = guard.Face == GuardBrain.Facing.Player ? toPlayer
                : guard.Face == GuardBrain.Facing.Foe ? toTarget
                : guardLine;
            face.y = 0f;
            if (face.sqrMagnitude > 0.0001f && !staggered)
                transform.rotation = Quaternion.RotateTowards(transform.rotation,
                    Quaternion.LookRotation(face), data.turnSpeed * dt);

            if (struck)
            {
                Strike(target);
                // Felling the foe is reported to the guard's brain.
                if (target.Health.IsDead)
                    guard.CutDown();
            }

            // Where no lane middle is found, the offset still counts as sent so the search is not
            // repeated every frame. A failed SetDestination leaves it unsent, so it is retried
            // next frame.
            if (guard.Offset != sentOffset)
            {
                if (!LaneMiddle(guardSpot + guardLine * guard.Offset, out Vector3 spot))
                {
                    sentOffset = guard.Offset;
                    return;
                }
                if (agent.SetDestination(spot))
                    sentOffset = guard.Offset;
            }
        }

        /// <summary>
        /// The middle of the lane across the guard's line at a spot, found on the navmesh.
        /// </summary>
        private bool LaneMiddle(Vector3 spot, out Vector3 middle)
        {
            middle = spot;
            if (!NavMesh.SamplePosition(spot, out NavMeshHit hit, laneGround, NavMesh.AllAreas))
                return false;
            spot = hit.position;
            // A flat vector at right angles to the guard's line, 3 long. The middle is halfway
            // between where the two navmesh rays stop. For example, edges 1 to one side and 2 to
            // the other put the middle 0.5 toward the wider side.
            var across = new Vector3(guardLine.z, 0f, -guardLine.x) * laneSearch;
            NavMesh.Raycast(spot, spot + across, out NavMeshHit one, NavMesh.AllAreas);
            NavMesh.Raycast(spot, spot - across, out NavMeshHit other, NavMesh.AllAreas);
            middle = 0.5f * (one.position + other.position);
            return true;
        }

        /// <summary>
        /// Puts the body at a post in a line, with the gap he keeps behind the man in front.
        /// </summary>
        public void HoldPost(Vector3 at, float rankGap)
        {
            post = at;
            holdsPost = true;
            this.rankGap = rankGap;
            targeting.JoinRanks(spawner.Own);
        }

        /// <summary>
        /// Throws the body into disorder for a while.
        /// </summary>
        public void Shake(MoraleData data, float seconds) => disorder.Shake(data, seconds);

        /// <summary>
        /// Makes a posted body fall back to his post, or lets him go forward again.
        /// </summary>
        public void FallBack(bool on)
        {
            if (withdrawing)
                return;
            if (!on)
                routing = false;
            // Only a posted body falls back. Switching off also ends a rout.
            on &= holdsPost;
            if (on == fallingBack)
                return;
            fallingBack = on;
            if (on)
                targeting.LetGo();
        }

        /// <summary>
        /// Runs a posted body off to a spot at the given speed.
        /// </summary>
        public void Rout(Vector3 spot, float speed)
        {
            if (routing || !holdsPost || data.moveSpeed <= 0f)
                return;
            routing = true;
            routSpot = spot;
            routSpeed = speed;
            fallingBack = true;
            targeting.LetGo();
            // Resetting lastSlot sends the rout spot at the next repath.
            lastSlot = new Vector3(float.MaxValue, 0f, 0f);
        }

        /// <summary>
        /// Whether a body may regroup: not one withdrawing, not a guard, and only one holding a post.
        /// </summary>
        public static bool CanRegroup(bool withdrawing, bool guard, bool holdsPost) =>
            !withdrawing && !guard && holdsPost;

        public void Regroup(float seconds)
        {
            if (!CanRegroup(withdrawing, data.moveSpeed <= 0f, holdsPost))
                return;
            regroupUntil = Time.time + seconds;
            targeting.LetGo();
        }

        /// <summary>
        /// Moves the body's post.
        /// </summary>
        public void MovePost(Vector3 to)
        {
            post = to;
        }

        /// <summary>
        /// Begins the walk away to a spot, between two times on the mission's clock.
        /// </summary>
        public void Withdraw(Vector3 spot, float speed, float from, float by)
        {
            // The first order given holds.
            if (withdrawing)
                return;
            WithdrawFrom = from;
            WithdrawBy = by;
            if (data.moveSpeed > 0f && !routing)
            {
                // Rout only acts on a posted body, so the post is set first. A guard, or a body
                // already routing, only takes the withdrawing flag and the times.
                holdsPost = true;
                Rout(spot, speed);
            }
            withdrawing = true;
        }

        /// <summary>
        /// Whether a withdrawing body has reached his spot, or run out of time to.
        /// </summary>
        public bool ReachedWithdrawal(float now, float within)
        {
            // Past WithdrawBy counts as reached whatever the state. A body that is not routing,
            // such as a guard, can only finish by time.
            if (now >= WithdrawBy)
                return true;
            if (now < WithdrawFrom || !routing)
                return false;
            var toSpot = routSpot - transform.position;
            toSpot.y = 0f;
            return toSpot.sqrMagnitude <= within * within;
        }

        /// <summary>
        /// The body's place on the ring round the man, or the man himself where no place on
        /// walkable ground is found.
        /// </summary>
        private Vector3 Encircled(Vector3 man)
        {
            var from = transform.position - man;
            from.y = 0f;
            float distance = from.magnitude;
            // The bearing is taken from +z toward +x, which matches the Sin and Cos used below to
            // turn the ring angle back into a spot.
            float bearing = Mathf.Atan2(from.x, from.z) * Mathf.Rad2Deg;
            if (!brain.Encircle(distance, bearing, out float angle, out float depth))
                return man;
            float rad = angle * Mathf.Deg2Rad;
            var spot = man + new Vector3(Mathf.Sin(rad), 0f, Mathf.Cos(rad)) * depth;
            if (!NavMesh.SamplePosition(spot, out NavMeshHit hit, ringGround, NavMesh.AllAreas))
                return man;
            var drift = hit.position - spot;
            drift.y = 0f;
            // A snapped spot that moved more than 1.5 flat away from the worked-out spot falls
            // back to the man himself.
            return drift.sqrMagnitude <= ringSnap * ringSnap ? hit.position : man;
        }

        /// <summary>
        /// Breaks the body: his health is rescaled and his blows weakened and made to miss.
        /// </summary>
        public void Demoralize(float health, float strike, float miss)
        {
            if (demoralized || dying)
                return;
            demoralized = true;
            brokenStrike = strike;
            brokenMiss = miss;
            this.health.Rescale(health);
            // The next health change is measured from the rescaled value, not from the value
            // before it.
            lastHealth = this.health.Current;
        }

        /// <summary>
        /// Picks a spot near his post for a body in disorder to mill about.
        /// </summary>
        private void Mill()
        {
            var offset = UnityEngine.Random.insideUnitCircle * disorder.MillRadius;
            var ground = post + new Vector3(offset.x, 0f, offset.y);
            millSpot = NavMesh.SamplePosition(ground, out NavMeshHit hit, millSearch, NavMesh.AllAreas)
                ? hit.position
                : post;
        }

        public static bool GoesForPlayerInLastStand(bool withdrawing, float moveSpeed) =>
            !withdrawing && moveSpeed > 0f;

        /// <summary>
        /// Frees the body from his post.
        /// </summary>
        public void LeavePost()
        {
            if (withdrawing)
                return;
            holdsPost = false;
            fallingBack = false;
            routing = false;
        }

        /// <summary>
        /// Frees the body from his post and sets him on the player.
        /// </summary>
        public void GoForPlayer()
        {
            if (withdrawing)
                return;
            holdsPost = false;
            fallingBack = false;
            routing = false;
            targeting.Hunt(spawner.Player);
        }

        private bool TurnsOnPlayer(Combatant man)
        {
            // There is no destination to measure from yet.
            if (lastSlot.x == float.MaxValue)
                return false;
            var player = spawner.Player.Transform.position;
            return EnemyBrain.TurnsOnPlayer(spawner.TurnWithin, spawner.TurnMargin, FlatDistance(player),
                FlatDistance(lastSlot, player), withdrawing, data.moveSpeed, data.volleyThrower, usesAttackSlot,
                man == spawner.Player);
        }

        private void StandBehind()
        {
            Vector3 behind = targeting.RearSpot(rankGap);
            float remaining = FlatDistance(behind);
            SetStopping(rearStoppingDistance);
            SetSpeed(brain.RearPace(remaining) * disorder.SpeedScale);
            if (remaining < faceWithin)
                Face(targeting.FrontFoe);
            repathTimer -= Time.deltaTime;
            if (repathTimer > 0f)
                return;

            repathTimer = repathInterval;
            // The rear spot is resent only once it has moved 0.75 or more.
            if ((behind - lastSlot).sqrMagnitude < rearRepathDistance * rearRepathDistance)
                return;

            lastSlot = behind;
            agent.SetDestination(behind);
        }

        private void Face(Combatant other)
        {
            if (other == null)
                return;
            Face(other.Transform.position);
        }

        private void Face(Vector3 point)
        {
            var face = point - transform.position;
            face.y = 0f;
            if (face.sqrMagnitude > 0.0001f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation,
                    Quaternion.LookRotation(face), data.turnSpeed * Time.deltaTime);
        }

        private void SetStopping(float value)
        {
            if (value == stopping)
                return;
            stopping = value;
            agent.stoppingDistance = value;
        }

        private void SetSpeed(float value)
        {
            if (value == speed)
                return;
            speed = value;
            // While held, the speed is only stored, and Hold restores it on release.
            if (!held)
                agent.speed = value;
        }

        /// <summary>
        /// Stops the body in place while he is held, so it is not resumed walking every frame.
        /// </summary>
        private void Hold(bool hold)
        {
            if (hold == held)
                return;
            held = hold;
            agent.speed = hold ? 0f : speed;
            if (hold)
                agent.velocity = Vector3.zero;
        }

        /// <summary>
        /// A partial path never counts as arrived.
        /// </summary>
        private bool Arrived() =>
            !agent.pathPending
            && agent.pathStatus != NavMeshPathStatus.PathPartial
            && agent.remainingDistance <= agent.stoppingDistance;

        private float FlatDistance(Vector3 to) => FlatDistance(transform.position, to);

        private static float FlatDistance(Vector3 from, Vector3 to)
        {
            var offset = to - from;
            offset.y = 0f;
            return offset.magnitude;
        }

        private void Attack(Combatant target)
        {
            if (data.projectilePrefab == null)
            {
                Strike(target);
                return;
            }
            // A broken thrower's damage is weakened but never misses.
            Throw(target, data.attackDamage * damageFactor * disorder.DamageScale * (demoralized ? brokenStrike : 1f));
        }

        private void Strike(Combatant target)
        {
            // A broken body misses outright with chance brokenMiss and otherwise hits at
            // brokenStrike. With miss 0.3 and strike 0.5, three swings in ten do nothing, and the
            // rest deal half damage. A miss also brings no shove.
            float strength = demoralized ? (UnityEngine.Random.value < brokenMiss ? 0f : brokenStrike) : 1f;
            if (strength <= 0f)
                return;
            bool atPlayer = target == spawner.Player;
            target.Health.TakeDamage(data.attackDamage * damageFactor * disorder.DamageScale * strength
                                     * (atPlayer ? 1f : data.damageVsSoldiers));
            if (atPlayer && data.shoveDistance > 0f)
            {
                PlayerController body = spawner.PlayerBody;
                if (body != null)
                    body.Shove(transform.position, data);
            }
        }

        private void Throw(Combatant target, float damage)
        {
            var pool = spawner.ProjectilesFor(data);
            var from = throwPoint.position;
            var to = target.Transform.position + Vector3.up * aimHeight;
            var direction = (to - from).normalized;
            var shot = pool.Get(from, Quaternion.LookRotation(direction));
            shot.Launch(direction * data.projectileSpeed, damage, pool, 0f, null);
        }

        /// <summary>
        /// Gives the body a weapon to throw in a raid.
        /// </summary>
        public void ArmThrow(RaidThrowers throwers)
        {
            raiders = throwers;
            if (throwBrain == null)
                throwBrain = new RaidThrowBrain();
            throwBrain.Reset(throwers.Data, UnityEngine.Random.value);
        }

        /// <summary>
        /// Takes the body off the throwing, giving back any slot he holds.
        /// </summary>
        private void DisarmThrow()
        {
            if (raiders == null)
                return;
            if (throwSlot >= 0)
                raiders.Cancel(throwSlot);
            throwSlot = -1;
            raiders = null;
        }

        private bool StepThrow(float dt)
        {
            bool ready = CanThrow && !withdrawing && brain.Current != EnemyBrain.State.Attack;
            switch (throwBrain.Tick(dt, raiders.InRange(transform.position), ready))
            {
                case RaidThrowBrain.Step.Look:
                    if (raiders.Sees(ThrowOrigin()))
                    {
                        // The throw begins only once a slot is held. Release and Cancel give the
                        // slot back and clear it.
                        throwSlot = raiders.Reserve(Time.time);
                        if (throwSlot >= 0)
                            throwBrain.Begin();
                    }
                    break;
                case RaidThrowBrain.Step.Swing:
                    Swing();
                    break;
                case RaidThrowBrain.Step.Release:
                    raiders.Release(throwSlot, ThrowOrigin());
                    throwSlot = -1;
                    break;
                case RaidThrowBrain.Step.Cancelled:
                    raiders.Cancel(throwSlot);
                    throwSlot = -1;
                    break;
            }
            return throwBrain.WindingUp;
        }

        /// <summary>
        /// Where a thrown weapon leaves his hand: the throw point where he has one, otherwise
        /// a point in front of him at hand height.
        /// </summary>
        private Vector3 ThrowOrigin()
        {
            if (throwPoint != null)
                return throwPoint.position;
            var position = transform.position;
            // Without a throw point, the weapon leaves 0.3 in front of him at hand height.
            return new Vector3(position.x, position.y + carrierHandHeight, position.z)
                   + transform.forward * rearStoppingDistance;
        }

        /// <summary>
        /// Turns the body to keep facing a point.
        /// </summary>
        public void LookAt(Vector3 point)
        {
            lookingAt = true;
            lookPoint = point;
        }

        /// <summary>
        /// Takes a body off the point LookAt gave him.
        /// </summary>
        public void StopLooking()
        {
            lookingAt = false;
        }

        /// <summary>
        /// Makes the body swing his weapon.
        /// </summary>
        public void Swing()
        {
            SwingStarted?.Invoke();
        }

        /// <summary>
        /// Lobs a projectile at a point over the given flight time and gravity.
        /// </summary>
        public void Lob(Vector3 aim, float flight, float gravity, Action<Health> onHit)
        {
            var pool = spawner.ProjectilesFor(data);
            var from = throwPoint.position;
            var velocity = ChainmailAndLead.Lob.Velocity(from, aim, flight, gravity);
            var shot = pool.Get(from, Quaternion.LookRotation(velocity));
            shot.Launch(velocity, data.attackDamage * damageFactor, pool, gravity, onHit);
        }

        private void HandleHealthChanged(Health changed)
        {
            float taken = lastHealth - changed.Current;
            lastHealth = changed.Current;
            // Each shot's armour, weight, direction and head flag are read once here and put back
            // to their defaults. A later change that no shot set up, such as a blow, then sees
            // armour 1, no heavy hit and no direction.
            float armour = lastArmour;
            lastArmour = 1f;
            bool readHeavy = heavyHit;
            heavyHit = false;
            var along = shotAlong;
            shotAlong = Vector3.zero;
            bool toHead = shotHead;
            shotHead = false;
            // The killing direction is kept only when this change took health and left the body
            // dead.
            if (taken > 0f && changed.IsDead)
            {
                KilledAlong = along;
                KilledInHead = toHead;
            }

            // Blows from other soldiers (TakingSoldierBlow) bring no cry, no answer to the shot
            // and no stagger.
            if (taken <= 0f || changed.IsDead || self.TakingSoldierBlow)
                return;

            var voices = spawner.Voices;
            if (voices != null)
                voices.Hurt(transform.position, data.voicePitch, ref hurtCryAt);

            // An armour factor of 1 means nothing was blunted: either the armour had fallen or the
            // shot came from outside its arc.
            if (data.moveSpeed <= 0f)
                guard.Shot(armour >= 1f);
            // A volley thrower stays at his spot rather than going after the man who shot him.
            if (!data.volleyThrower && brain.AnswersShot(holdsPost, self.LeftToPlayer))
                GoForPlayer();
            if (brain.Stagger(taken, readHeavy, swingLead))
                Stagger();
        }

        private void Stagger()
        {
            Hold(true);
            if (data.moveSpeed <= 0f)
                guard.Stagger();
            Staggered?.Invoke();
        }

        private void HandleDied(Health _)
        {
            // The throw slot goes back before the body counts as dying.
            DisarmThrow();
            dying = true;
            corpse.Start(CorpseClock.Hold(UnityEngine.Random.value));
            lyingY = transform.position.y;
            // A death from a soldier's blow does not count for the player.
            KilledByPlayer = !self.TakingSoldierBlow;
            targeting.Leave();
            spawner.Own.Remove(self);
            // Colliders and agent are turned off so the corpse takes no more hits and no navmesh
            // moves.
            foreach (var collider in colliders)
                collider.enabled = false;
            agent.enabled = false;
            spawner.Fell(this);
            var voices = spawner.Voices;
            if (voices != null)
                voices.Death(transform.position, data.voicePitch);
            Killed?.Invoke();
            // onDied runs last, after every other listener has seen the death.
            onDied(this);
        }
    }
}
