/*
 * Simulates the player's bullets as projectiles stepped through the world rather than instant
 * rays. Fire appends a bullet to a fixed-capacity array and gives it a pooled glow tracer. Tick
 * advances each bullet in substeps, sweeping each step's segment for hits and applying shields,
 * damage, armour, penetration and knockback. Spent bullets are removed by swapping the last live
 * one into their slot. Confirmed holds the hit flags of the latest Tick, HeadshotKills is a
 * running count, and ShieldHit and ArmourHit report individual hits as they happen. BeginShot
 * numbers a trigger pull, and every bullet fired after it carries that number into shoves.
 */
using UnityEngine;

namespace ChainmailAndLead
{
    public class PlayerBullets
    {
        /// <summary>
        /// Per-bullet state, held by value in the array and changed through ref in Advance.
        /// glowOffset is the muzzle's offset from the firing origin, and originY is the firing
        /// height handed to armour checks. lastHealth is the body most recently damaged. knock
        /// holds the weapon data only when that weapon shoves or launches; otherwise it is null.
        /// </summary>
        private struct Bullet
        {
            public Vector3 position;
            public Vector3 velocity;
            public Vector3 glowOffset;
            public float originY;
            public float damage;
            public float shieldDamage;
            public float throughShield;
            public float gravity;
            public float travelled;
            public float range;
            public int penetrationLeft;
            public bool shielded;
            public bool staggersLeaders;
            public bool pellet;
            public WeaponData knock;
            public int shot;
            public Health lastHealth;
            public Tracer glow;
        }

        public enum ShieldOutcome { Blocked, Cracked, Broken }

        /// <summary>
        /// Fraction of damage kept after passing through a body: 100 becomes 70, then 49.
        /// </summary>
        private const float penetrationDamageKeep = 0.7f;

        private const float glowLength = 1.5f;
        /// <summary>
        /// Distance over which the glow's muzzle offset shrinks to nothing, so the tracer starts at
        /// the barrel and has joined the true path by 20 units.
        /// </summary>
        private const float glowConverge = 20f;

        /// <summary>
        /// Longest simulated substep; longer frames are split so fast bullets are swept in short
        /// segments.
        /// </summary>
        private const float maxStep = 1f / 30f;

        private readonly Bullet[] bullets;
        private readonly ObjectPool<Tracer> glowPool;
        private readonly ImpactEffects effects;
        /// <summary>
        /// Shared buffer reused by every cast, so at most 16 hits per segment are seen; IsHeadshot
        /// reads later entries of the same fill.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[16];
        private readonly int hitMask;
        private int count;
        private int shot;
        /// <summary>
        /// Together with clearRequested, this lets a Clear called by an event handler during Tick
        /// wait until the loop has finished.
        /// </summary>
        private bool ticking;
        private bool clearRequested;

        public int HeadshotKills { get; private set; }
        public HitConfirm Confirmed { get; private set; }

        public event System.Action<Enemy, ShieldOutcome> ShieldHit;
        public event System.Action<Enemy> ArmourHit;

        public PlayerBullets(int capacity, Tracer glowPrefab, ImpactEffects effects, int hitMask)
        {
            bullets = new Bullet[capacity];
            glowPool = new ObjectPool<Tracer>(glowPrefab, null, 16);
            this.effects = effects;
            this.hitMask = hitMask;
        }

        /// <summary>
        /// Starts a new shot number; bullets fired until the next call share it, and it is passed
        /// on to Enemy.Shove.
        /// </summary>
        public void BeginShot()
        {
            shot++;
        }

        public void Fire(WeaponData data, Vector3 origin, Vector3 direction, Vector3 muzzle)
        {
            // When full, slot 0 is freed; Remove moves the last bullet into it, so the new bullet
            // still goes in at the end.
            if (count == bullets.Length)
            {
                Remove(0);
            }

            Tracer glow = glowPool.Get(muzzle, Quaternion.identity);
            // Shown as a zero-length segment at the muzzle until the first Advance stretches it.
            glow.Show(muzzle, muzzle);

            // Gravity is stored as a positive downward acceleration: gravity y of -9.81 with
            // gravityScale 0.5 gives 4.905. A weapon with more than one pellet per shot marks its
            // bullets as pellets, which do not get the headshot multiplier.
            bullets[count++] = new Bullet
            {
                position = origin,
                velocity = direction * data.muzzleVelocity,
                glowOffset = muzzle - origin,
                originY = origin.y,
                damage = data.damage,
                shieldDamage = data.shieldDamage,
                throughShield = data.damageThroughShield,
                gravity = -Physics.gravity.y * data.gravityScale,
                travelled = 0f,
                range = data.range,
                penetrationLeft = data.penetration,
                shielded = false,
                staggersLeaders = data.staggersLeaders,
                pellet = data.pelletsPerShot > 1,
                knock = data.knockKillNear > 0f || data.shoveDistance > 0f ? data : null,
                shot = shot,
                lastHealth = null,
                glow = glow
            };
        }

        public void Tick(float dt)
        {
            // Reset on every call, so it only holds hits made during this Tick.
            Confirmed = HitConfirm.None;

            // dt 0.1 gives 3 steps of about 0.033; dt 0 still runs one step of zero length.
            int steps = Mathf.Max(1, Mathf.CeilToInt(dt / maxStep));
            float stepDt = dt / steps;

            ticking = true;
            // Walks backwards because Remove moves the last bullet into the freed slot. That
            // bullet has already been advanced this tick, so nothing is skipped or stepped twice.
            for (int i = count - 1; i >= 0; i--)
            {
                for (int step = 0; step < steps; step++)
                {
                    if (!Advance(ref bullets[i], stepDt))
                    {
                        // The break stops further substeps on a slot that now holds a different
                        // bullet.
                        Remove(i);
                        break;
                    }
                }
            }
            ticking = false;

            if (clearRequested)
            {
                Clear();
            }
        }

        public void Clear()
        {
            // Killed bullets compact the array, so teardown mid-tick would release a slot twice.
            if (ticking)
            {
                clearRequested = true;
                return;
            }

            clearRequested = false;

            for (int i = 0; i < count; i++)
            {
                if (bullets[i].glow != null)
                {
                    glowPool.Release(bullets[i].glow);
                }

                // Resetting the slot drops its Health and Tracer references.
                bullets[i] = default;
            }
            count = 0;
        }

        // False when the bullet is gone: it hit something, lost its penetration, or ran out of range.
        private bool Advance(ref Bullet bullet, float dt)
        {
            Vector3 from = bullet.position;
            Vector3 to = Ballistics.Step(from, ref bullet.velocity, bullet.gravity, dt);

            // Range is along its path, already arced by gravity, so a long shot falls.
            float step = (to - from).magnitude;
            float beyond = bullet.range - bullet.travelled;
            if (step > beyond)
            {
                // Clips the step to the range left: range 100, travelled 99.5 and a 2-unit step
                // give a quarter step of 0.5.
                to = from + (to - from) * (beyond / step);
                step = beyond;
            }

            // Hits are handled in buffer order; a hit that ends the bullet returns before the
            // remaining entries are looked at.
            int hitCount = Ballistics.CastSegment(from, to, hits, hitMask);
            Vector3 direction = (to - from).normalized;

            for (int index = 0; index < hitCount; index++)
            {
                RaycastHit entry = hits[index];

                Health health = null;
                bool blocked;
                BulletBlocker blocker;
                // A BulletBlocker acts as a shield and takes no Health damage here. The shot is
                // marked shielded, so no later hit can count as a headshot.
                if (blocked = entry.collider.TryGetComponent(out blocker))
                {
                    Enemy owner = blocker.Owner;
                    // Broken when HitShield reports a break, Cracked when it took damage but held,
                    // and Blocked when there is no owner, no shield damage or an unbreakable
                    // shield.
                    ShieldOutcome outcome = owner != null && bullet.shieldDamage > 0f && owner.ShieldBreakable
                        ? (owner.HitShield(bullet.shieldDamage) ? ShieldOutcome.Broken : ShieldOutcome.Cracked)
                        : ShieldOutcome.Blocked;

                    effects.HitShield(entry.point, entry.normal, outcome != ShieldOutcome.Blocked);

                    if (outcome == ShieldOutcome.Broken)
                    {
                        effects.BreakShield(entry.point);
                    }

                    if (owner != null)
                    {
                        owner.ShieldTookBullet();
                        ShieldHit?.Invoke(owner, outcome);
                    }

                    if (owner != null && bullet.knock != null)
                    {
                        Shove(owner, in bullet, direction);
                    }

                    bullet.shielded = true;
                }
                else
                {
                    health = entry.collider.GetComponentInParent<Health>(true);

                    // Skips colliders of the body this bullet last damaged, whether in this cast
                    // or a later step, until a different body is damaged.
                    if (health != null && health == bullet.lastHealth)
                    {
                        continue;
                    }

                    if (health == null)
                    {
                        effects.HitWorld(entry.collider, entry.point, entry.normal, direction);
                    }
                }

                if (health != null)
                {
                    bool headshot = IsHeadshot(hits, index, hitCount, health, bullet.shielded);
                    bool wasAlive = !health.IsDead;
                    // The armour factor multiplies damage and depends on the shot's direction and
                    // firing height; bodies without an Enemy take full damage.
                    float armour = health.TryGetComponent(out Enemy enemy)
                        ? enemy.ArmourFactor(direction, bullet.originY)
                        : 1f;
                    float body = bullet.damage * armour;
                    // Body damage 40 with multiplier 2 gives 80, a pellet stays at 40, and a
                    // multiplier of zero takes all current health.
                    float damage = headshot
                        ? HeadshotDamage(body, enemy != null ? enemy.Data.headshotMultiplier : 0f, health.Current, bullet.pellet)
                        : body;

                    // Counted from the damage about to be dealt, before TakeDamage, so the target
                    // must be alive and not invulnerable.
                    if (headshot && wasAlive && !health.Invulnerable && damage >= health.Current)
                    {
                        HeadshotKills++;
                    }

                    if (enemy != null)
                    {
                        // Set before TakeDamage so both are already in place when the damage is
                        // applied.
                        enemy.HeavyHit = headshot || bullet.staggersLeaders;
                        enemy.ShotAlong(direction, headshot);
                    }

                    health.TakeDamage(damage);

                    // An Enemy is what makes a hit interesting, so the extras only count there.
                    if (enemy != null && bullet.knock != null)
                    {
                        // The distance runs from the firing point to this hit along the path.
                        Knock(enemy, in bullet, direction, wasAlive, bullet.travelled + entry.distance);
                    }

                    bullet.lastHealth = health;

                    // A deflection is an armoured hit that did not kill; an armoured kill shows as
                    // a body hit instead.
                    bool deflected = armour < 1f && !headshot && !health.IsDead;

                    if (deflected)
                    {
                        effects.HitArmour(entry.point, entry.normal);
                        ArmourHit?.Invoke(enemy);
                    }
                    else
                    {
                        effects.HitBody(entry.point, direction);
                    }

                    // The helmet flag is set for enemies with a positive headshot multiplier.
                    Confirmed |= Confirm(wasAlive && health.IsDead, headshot, enemy != null && enemy.Data.headshotMultiplier > 0f, deflected);

                    // Armour stops the bullet whether or not the hit deflected.
                    if (armour < 1f)
                    {
                        return false;
                    }
                }
                else if (!blocked)
                {
                    // Scenery without Health ends the bullet.
                    return false;
                }

                // The check is post-decrement: penetration 0 stops at the first body or shield,
                // and penetration 2 passes through two.
                if (bullet.penetrationLeft-- <= 0)
                {
                    return false;
                }

                // Passing a shield scales the remaining damage by the weapon's through-shield
                // factor; passing a body scales it by 0.7.
                bullet.damage *= blocked ? bullet.throughShield : penetrationDamageKeep;
            }

            bullet.travelled += step;

            // A sliver of range left reads as nothing; just expire it rather than leave a nub of glow.
            if (bullet.travelled >= bullet.range - 0.001f)
            {
                return false;
            }

            bullet.position = to;

            // The glow tip keeps a fading share of the muzzle offset: half remains at 10 travelled
            // and none at 20. The tail is at most 1.5 long and shorter near the muzzle.
            Vector3 tip = to + bullet.glowOffset * Mathf.Clamp01(1f - bullet.travelled / glowConverge);
            bullet.glow.Show(tip - direction * Mathf.Min(glowLength, bullet.travelled), tip);

            return true;
        }

        // A survivor is shoved; an enemy this hit killed is launched along the shot.
        private static void Knock(Enemy enemy, in Bullet bullet, Vector3 direction, bool wasAlive, float distance)
        {
            WeaponData knock = bullet.knock;

            if (!enemy.Health.IsDead)
            {
                Shove(enemy, in bullet, direction);
                return;
            }

            // Only a kill made by this hit launches the body; a body already dead before the hit
            // is left alone.
            if (wasAlive && knock.knockKillNear > 0f)
            {
                enemy.Launch(ShotKnockback.Velocity(knock, direction, -enemy.transform.forward, distance),
                    knock.knockGravity, knock.knockSpin, knock.knockFlightMax);
            }
        }

        /// <summary>
        /// Used for shield hits and for surviving bodies; it does nothing unless the weapon has a
        /// shove distance.
        /// </summary>
        private static void Shove(Enemy enemy, in Bullet bullet, Vector3 direction)
        {
            WeaponData knock = bullet.knock;

            if (knock.shoveDistance > 0f)
            {
                enemy.Shove(bullet.shot, direction, knock.shoveDistance, knock.shoveSeconds);
            }
        }

        /// <summary>
        /// Every result includes Body, and Helmet only ever comes together with Headshot.
        /// </summary>
        public static HitConfirm Confirm(bool killed, bool headshot, bool helmet, bool armoured)
        {
            HitConfirm confirm = HitConfirm.Body;

            if (killed)
            {
                confirm |= HitConfirm.Kill;
            }

            if (headshot)
            {
                confirm |= helmet ? HitConfirm.Headshot | HitConfirm.Helmet : HitConfirm.Headshot;
            }

            if (armoured)
            {
                confirm |= HitConfirm.Armour;
            }

            return confirm;
        }

        /// <summary>
        /// A target with no positive multiplier, including one passed as 0 for a non-enemy, takes
        /// damage equal to its current health.
        /// </summary>
        public static float HeadshotDamage(float body, float headshotMultiplier, float current, bool pellet = false)
        {
            if (!(headshotMultiplier > 0f))
            {
                return current;
            }

            return pellet ? body : body * headshotMultiplier;
        }

        // A hit counts as a headshot when it is on a head hitbox, or a later hit along the same
        // cast reaches the head of the same body. A shot that went through a shield never does.
        public static bool IsHeadshot(RaycastHit[] hits, int index, int hitCount, Health health, bool shielded)
        {
            if (shielded)
            {
                return false;
            }

            if (hits[index].collider.TryGetComponent(out HeadHitbox _))
            {
                return true;
            }

            // Only hits after this one in the same cast are checked.
            for (int next = index + 1; next < hitCount; next++)
            {
                Collider collider = hits[next].collider;

                if (collider.TryGetComponent(out HeadHitbox _)
                    && collider.GetComponentInParent<Health>(true) == health)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Swap-remove: the last live bullet moves into the gap, so order is not kept, and slots
        /// past count are left cleared.
        /// </summary>
        private void Remove(int index)
        {
            glowPool.Release(bullets[index].glow);

            count--;
            bullets[index] = bullets[count];
            bullets[count] = default;
        }
    }
}
