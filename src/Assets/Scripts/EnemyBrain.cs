using System;

namespace ChainmailAndLead
{
    /// <summary>
    /// What a soldier wants to be doing, separated from how he does it. No
    /// Unity here; the three-way state is arithmetic.
    /// </summary>
    public class EnemyBrain
    {
        /// <summary>
        /// Tick picks Advance with no target, Attack when the target is in reach and at reaching
        /// height, and Chase otherwise.
        /// </summary>
        public enum State { Advance, Chase, Attack }

        /// <summary>
        /// The spread on restlessAfter is plus or minus 15%: with 10 s from the assets, a roll of 0
        /// gives 8.5 s and a roll of 1 gives 11.5 s.
        /// </summary>
        private const float restlessSpread = 0.15f;
        /// <summary>
        /// The spread on attackCooldown is plus or minus 20%: 2 s from the assets gives anything
        /// from 1.6 s to 2.4 s.
        /// </summary>
        private const float swingSpread = 0.2f;
        /// <summary>
        /// A leader further than this many metres from his spot jogs back to it; nearer than this,
        /// he walks.
        /// </summary>
        private const float rearMarchWithin = 3f;
        /// <summary>
        /// Inside this radius a man goes straight in, and no ring goal is ever drawn closer than
        /// this.
        /// </summary>
        private const float ringCloseIn = 4f;
        /// <summary>
        /// Within this many degrees of his own number on the ring, a man goes straight in.
        /// </summary>
        private const float ringStraight = 25f;
        /// <summary>
        /// The most a single ring goal turns him, in degrees.
        /// </summary>
        private const float ringTurn = 70f;
        /// <summary>
        /// Each ring goal is 93% of the current distance: 10 m gives 9.3 m.
        /// </summary>
        private const float ringShrink = 0.93f;

        private EnemyData data;

        /// <summary>
        /// Where round the player this man settles, drawn when he joins.
        /// </summary>
        private float ringAngle;
        /// <summary>
        /// Set to the windup on entering Attack and to the cooldown after each swing. It only
        /// counts down while he holds the slot and is not staggered.
        /// </summary>
        private float attackTimer;
        /// <summary>
        /// Seconds spent standing without holding the attack slot. Calm and a held attack slot
        /// clear it.
        /// </summary>
        private float idle;
        /// <summary>
        /// Seconds spent standing in Chase against the man last passed to GivesUp. It starts again
        /// whenever that man changes.
        /// </summary>
        private float stuck;
        /// <summary>
        /// Compared by reference only, to notice a change of man.
        /// </summary>
        private object man;

        /// <summary>
        /// How long this man stays standing wrong before walking off. Drawn
        /// when he joins, around the number the assets give, so that the raid
        /// does not come unstuck all at once.
        /// </summary>
        private float restlessAfter;

        /// <summary>
        /// Seconds between swings from this man. Drawn when he joins, around
        /// the number the assets give, so the men do not all strike on one
        /// clock.
        /// </summary>
        private float attackCooldown;

        /// <summary>
        /// See <see cref="Stagger"/>: time in which further blows are brushed
        /// off before this man can be hurt again.
        /// </summary>
        private float staggerLeft;
        /// <summary>
        /// After a stagger runs out, the time left in which Stagger refuses every blow.
        /// </summary>
        private float steadyLeft;

        public State Current { get; private set; }
        public float TimeToStrike => attackTimer;

        public bool Staggered => staggerLeft > 0f;

        /// <summary>
        /// Whether this man answers a shot: one holding a post or a leader,
        /// so long as he can move.
        /// </summary>
        public bool AnswersShot(bool holdsPost, bool leader)
        {
            return (holdsPost || leader) && data.moveSpeed > 0f;
        }

        /// <summary>
        /// How fast a leader gives ground, walking in close and jogging
        /// further off.
        /// </summary>
        public float RearPace(float toSpot)
        {
            // Capped at moveSpeed, so a slow man never jogs faster than he can move.
            return Math.Min(toSpot > rearMarchWithin ? data.jogSpeed : data.walkSpeed,
                data.moveSpeed);
        }

        /// <summary>
        /// A within of 0 or less switches this off. Otherwise it is true only when the player is
        /// within reach and the man's slot is further than the player by more than the margin. With
        /// within 5 and margin 1, a player at 3 and a slot at 4.5 gives true; a slot at 3.9 gives
        /// false.
        /// </summary>
        public static bool TurnsOnPlayer(float within, float margin, float toPlayer,
            float slotToPlayer, bool withdrawing, float moveSpeed, bool volleyThrower,
            bool usesAttackSlot, bool onPlayer)

        {
            if (within <= 0f || withdrawing || moveSpeed <= 0f ||
                volleyThrower || !usesAttackSlot || onPlayer)
            {
                return false;
            }

            return toPlayer <= within && slotToPlayer > toPlayer + margin;
        }

        /// <summary>
        /// A within of 0 or less switches guarding off.
        /// </summary>
        public static bool Guards(float within, float toPlayer, bool chasingPlayer,
            bool staggered, bool leaving)
        {
            return within > 0f && chasingPlayer && !staggered && !leaving &&
                toPlayer <= within;
        }

        /// <summary>
        /// A heavy blow always staggers. A light one staggers only when the data allows it.
        /// </summary>
        public static bool Staggers(EnemyData data, bool heavy)
        {
            return heavy || !data.heavyStaggerOnly;
        }

        /// <summary>
        /// How long a blow puts a man's answer off, given the damage he has
        /// taken since he last recovered.
        /// </summary>
        public static float StaggerTime(EnemyData data, float damage)
        {
            // The time runs straight from staggerMin to staggerMax and stops at staggerDamage.
            // With min 0.2, max 0.8 and staggerDamage 30, 15 damage gives 0.5 and 30 or more gives
            // 0.8.
            return data.staggerMin + (data.staggerMax - data.staggerMin) *
                Math.Clamp(damage / data.staggerDamage, 0f, 1f);
        }

        /// <summary>
        /// Willing to go and look for the player, for a man standing too long.
        /// </summary>
        public bool Restless => idle >= restlessAfter;

        public float Reach(bool holdsPost)
        {
            // A man holding a post reaches only his engage range. Anyone else has no limit.
            return holdsPost ? data.engageRange : float.PositiveInfinity;
        }

        /// <summary>
        /// Far enough off his post to walk home.
        /// </summary>
        public bool Strays(float fromPost)
        {
            return fromPost > data.engageRange;
        }

        public float Pace(float toPlace)
        {
            // In Chase he goes at full moveSpeed. Otherwise he jogs beyond marchWithin and walks
            // inside it, both capped at moveSpeed.
            return Current == State.Chase ? data.moveSpeed
                : Math.Min(toPlace > data.marchWithin ? data.jogSpeed :
                    data.walkSpeed, data.moveSpeed);
        }

        /// <summary>
        /// The rolls run 0..1, and 0.5 leaves the assets' numbers untouched. This must run before
        /// any other member, since all of them read data.
        /// </summary>
        public void Reset(EnemyData data, float roll = 0.5f, float swingRoll = 0.5f, float ringRoll = 0.5f)
        {
            this.data = data;
            // 0..1 to degrees: a roll of 0.25 is 90.
            ringAngle = ringRoll * 360f;
            restlessAfter = data.restlessAfter * (1f + restlessSpread * (2f * roll - 1f));
            attackCooldown = data.attackCooldown * (1f + swingSpread * (2f * swingRoll - 1f));
            Current = State.Advance;
            attackTimer = 0f;
            idle = 0f;
            stuck = 0f;
            man = null;
            staggerLeft = 0f;
            steadyLeft = 0f;
            blow = 0f;
            struck = false;
        }

        /// <summary>
        /// Spreads waiting attackers round to the player's other side rather
        /// than leaving them single file behind whoever won the slot, and
        /// takes each one through a different share of the circle.
        /// </summary>
        public bool Encircle(float distance, float bearing, out float goalBearing, out float goalRadius)
        {
            goalBearing = bearing;
            goalRadius = distance;
            // Close in, the slot fight decides where he stands, not the ring.
            if (distance <= ringCloseIn)
            {
                return false;
            }

            // How far round the ring this man has to go to reach his number.
            float step = ((ringAngle - bearing + 540f) % 360f) - 180f;

            // The step lies in -180..180, the short way round. A ringAngle of 10 against a bearing
            // of 350 gives +20, which falls inside ringStraight.
            if (Math.Abs(step) <= ringStraight)
            {
                return false;
            }

            // Towards his own number and no further.
            goalBearing = bearing + Math.Clamp(step, -ringTurn, ringTurn);

            // Each call closes in by 7% but never inside ringCloseIn.
            goalRadius = Math.Max(ringCloseIn, distance * ringShrink);
            return true;
        }

        public void Calm()
        {
            // Only idle is cleared; stuck keeps counting.
            idle = 0f;
        }

        /// <summary>
        /// Damage summed since the last Recover. Recover clears it on every call, so only blows
        /// landing between two Recovers add up.
        /// </summary>
        private float blow;
        private bool struck;

        /// <summary>
        /// Puts this man's answer off for a while. Further blows are brushed
        /// off until the soldier recovers.
        /// </summary>
        public bool Stagger(float damage, bool heavy, float swingLead)
        {
            // While steadyLeft runs, every blow is brushed off, heavy or not.
            if (!Staggers(data, heavy) || steadyLeft > 0f)
            {
                return false;
            }

            // With a gap set, a man already staggered is not staggered again by a later blow.
            // Blows landing before the next Recover still add to the first.
            if (data.staggerGap > 0f && Staggered && !struck)
            {
                return false;
            }

            blow += damage;
            float time = StaggerTime(data, blow);
            if (time <= 0f)
            {
                return false;
            }

            // Max, so a smaller blow never cuts short a stagger already running.
            staggerLeft = Math.Max(staggerLeft, time);
            struck = true;

            // A swing due within swingLead is pushed back to swingLead or the windup, whichever is
            // longer. A swing further off is left alone.
            if (attackTimer <= swingLead)
            {
                attackTimer = Math.Max(swingLead, data.attackWindup);
            }

            return true;
        }

        /// <summary>
        /// Expected once per frame.
        /// </summary>
        public void Recover(float deltaTime)
        {
            blow = 0f;
            struck = false;

            if (staggerLeft <= 0f)
            {
                steadyLeft = Math.Max(0f, steadyLeft - deltaTime);
                return;
            }

            staggerLeft -= deltaTime;
            if (staggerLeft > 0f)
            {
                return;
            }

            // staggerLeft is zero or below here, so the overshoot comes off the gap. A gap of 0.5
            // with staggerLeft at -0.1 leaves 0.4 steady.
            steadyLeft = Math.Max(0f, data.staggerGap + staggerLeft);
            staggerLeft = 0f;
        }

        public bool GivesUp(object man, bool paired)
        {
            if (man != this.man)
            {
                this.man = man;
                stuck = 0f;
            }

            // True only for a paired man in Chase who has stood against the same man for
            // restlessAfter. The count then starts over, so he gives up once per such spell.
            if (!paired || Current != State.Chase || stuck < restlessAfter)
            {
                return false;
            }

            stuck = 0f;
            return true;
        }

        /// <summary>
        /// Returns true on the tick a swing lands.
        /// </summary>
        public bool Tick(bool hasTarget, float distanceToTarget,
            bool withinReachHeight, float deltaTime, bool hasAttackSlot,
            bool standing)
        {
            State state = !hasTarget ? State.Advance
                : withinReachHeight && distanceToTarget <= data.attackRange ? State.Attack
                : State.Chase;

            // The windup is set only on entering Attack, so staying in Attack keeps the running
            // timer.
            if (state == State.Attack && Current != State.Attack)
            {
                attackTimer = data.attackWindup;
            }

            Current = state;

            // Holding the attack slot counts as busy. Standing still otherwise feeds idle, and in
            // Chase stuck as well. Moving feeds neither.
            if (Current == State.Attack && hasAttackSlot)
            {
                idle = 0f;
                stuck = 0f;
            }
            else if (standing)
            {
                idle += deltaTime;
                if (Current == State.Chase)
                {
                    stuck += deltaTime;
                }
            }

            // Without the slot, or while staggered, the timer is frozen rather than reset.
            if (Current != State.Attack || !hasAttackSlot || Staggered)
            {
                return false;
            }

            attackTimer -= deltaTime;
            if (attackTimer > 0f)
            {
                return false;
            }

            // Any overshoot past zero is dropped, not carried into the next swing.
            attackTimer = attackCooldown;
            return true;
        }
    }
}
