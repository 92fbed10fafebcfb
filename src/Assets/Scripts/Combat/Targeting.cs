using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>
    /// One combatant's fight, held across frames: which opponent it has, which it has shunned, and
    /// the attack slot it holds. The fight itself is Targeting's; the reactions to it (Soldier for
    /// allies, Enemy for the Vikings) ask questions and act on the answers.
    /// </summary>
    public class Targeting
    {
        /// <summary>
        /// Base gap between looks, in the same units as deltaTime. Each look sets the next one at
        /// 0.75 to 1.25 times this, so men who start together do not all look on the same tick.
        /// </summary>
        public const float Interval = 0.2f;
        public const float RetryShunnedAfter = 10f;

        /// <summary>
        /// How near a challenger must be for a man who is hunting a quarry to turn and answer it.
        /// </summary>
        public const float HuntAnswerWithin = 4f;

        private readonly Combatant self;
        private Faction opponents;
        private Faction comrades;
        private bool usesSlots;

        private Combatant quarry;
        private AttackSlots heldSlots;
        private bool paired;
        /// <summary>
        /// Each reference is stored with the Life it had when taken. A combatant whose Life has
        /// since changed counts as gone, even if it is alive again.
        /// </summary>
        private int targetLife;

        private Combatant challenger;
        private int challengerLife;
        private int backingLife;
        private int secondLife;

        private Combatant shunned;
        private int shunnedLife;
        private float shunnedFor;
        private float timer;

        public Combatant Target { get; private set; }
        public Combatant Backing { get; private set; }
        public Combatant Second { get; private set; }
        public bool HoldsSlot => heldSlots != null;
        public bool Paired => paired;
        public bool InRanks => comrades != null;

        public Targeting(Combatant self = null)
        {
            this.self = self;
            if (self != null)
                self.Targeting = this;
        }

        /// <summary>
        /// Starts the fight afresh against the other side. The object lives on, so the fight can
        /// be retaken as often as a unit's enemies change.
        /// </summary>
        public void Reset(Faction opponents, bool usesSlots = true)
        {
            // The old fight is undone first, so slots, challenges and backing are handed back
            // before the faction changes.
            Leave();

            this.opponents = opponents;
            this.usesSlots = usesSlots;
            // Until a unit puts its own rank in here, it fights as an unranked one.
            comrades = null;
            quarry = null;
            shunned = null;
            timer = 0f;
        }

        public void JoinRanks(Faction own)
        {
            // Only a slot-using man with a self joins the ranks. Anyone else keeps comrades null
            // and never backs a comrade.
            comrades = usesSlots && self != null ? own : null;
        }

        public void Hunt(Combatant quarry)
        {
            // The same quarry again keeps the current fight and its timer.
            if (quarry == this.quarry)
                return;

            Leave();
            this.quarry = quarry;
            timer = 0f;
        }

        public bool Hunts(Combatant who)
        {
            return quarry == who;
        }

        public void Leave()
        {
            // Both are read before Drop and Unback clear Target, paired and the backing link.
            Combatant oldTarget = paired && Valid(Target, targetLife) ? Target : null;
            Combatant newsFor = Valid(Second, secondLife) && Second.Targeting.Backing == self
                ? Second
                : null;

            Drop();
            Unback();

            Second = null;

            // A challenger still aimed at him is let go, so it looks again at once.
            if (Valid(challenger, challengerLife) && challenger.Targeting.Target == self)
                challenger.Targeting.LetGo();

            challenger = null;

            if (oldTarget != null && oldTarget.Targeting != null
                && oldTarget.Targeting.Target == self)
                oldTarget.Targeting.LetGo();

            if (newsFor == null)
                return;

            newsFor.Targeting.Unback();

            // The man behind looks again at once rather than on his usual interval.
            newsFor.Targeting.timer = 0f;

            // He takes over the old target where he can; otherwise he goes back to looking.
            if (oldTarget != null)
                newsFor.Targeting.StepIn(oldTarget);
        }

        public void Tick(Vector3 position, float deltaTime,
            float reach = float.PositiveInfinity)
        {
            // He loses the target when it is dead or in another life, or when it is paired with
            // him but has turned to someone else.
            if (Target != null && (!Valid(Target, targetLife)
                || (paired && Forsaken())))
                LetGo();

            // Backing lasts only while the comrade is paired. Once that ends he looks again at
            // once.
            if (Backing != null && (!Valid(Backing, backingLife)
                || !Backing.Targeting.paired))
            {
                Unback();
                timer = 0f;
            }

            if (Second != null && (!Valid(Second, secondLife)
                || Second.Targeting.Backing != self))
                Second = null;

            if (challenger != null && (!Valid(challenger, challengerLife)
                || challenger.Targeting.Target != self))
                challenger = null;

            shunnedFor += deltaTime;
            timer -= deltaTime;
            // While he holds a slot he keeps his target and does not look again.
            if (timer > 0f || HoldsSlot)
                return;

            // Random.value is 0 to 1, so with Interval at 0.2 the next look comes 0.15 to 0.25
            // later.
            timer = Interval * (0.75f + 0.5f * Random.value);

            if (challenger != null)
            {
                // A hunter answers a challenger only within 4, or within reach if that is shorter.
                float answerWithin = quarry != null
                    ? Mathf.Min(reach, HuntAnswerWithin)
                    : reach;

                // Squared distances are compared. With unlimited reach and no quarry, infinity
                // squared stays infinite, so any challenger is answered.
                if ((challenger.Transform.position - position).sqrMagnitude
                    <= answerWithin * answerWithin)
                {
                    Answer();
                    return;
                }

                // A man with no quarry waits for his challenger to come within reach.
                if (quarry == null)
                    return;
            }

            bool reachesEveryone = float.IsPositiveInfinity(reach);

            // The quarry comes first; otherwise the nearest foe, or failing that the nearest crowd.
            bool ofVillage = self != null && self.Village;
            // A shun holds only while the shunned man is in the same life.
            Combatant snubbed = shunned != null && shunned.Life == shunnedLife ? shunned : null;

            // A dead quarry gives no choice at all. While hunting, opponents are never searched.
            Combatant chosen = quarry != null
                ? (quarry.IsAlive ? quarry : null)
                : opponents.Nearest(position, reach, usesSlots, reachesEveryone, snubbed,
                    ofVillage);

            // The crowd is the fallback only for slot users with unlimited reach and no quarry.
            if (chosen == null && quarry == null && usesSlots && reachesEveryone)
                chosen = opponents.NearestCrowd(position, reach, ofVillage);

            // With nobody else about, a shunned foe is taken again once the shun has run long
            // enough.
            if (chosen == null && quarry == null && reachesEveryone && snubbed != null
                && shunnedFor >= RetryShunnedAfter)
                chosen = opponents.Nearest(position, reach, usesSlots, true, null, ofVillage);

            if (chosen != null)
            {
                // The same target keeps the slot and the pairing as they are.
                if (chosen == Target)
                    return;

                Drop();
                Pick(chosen);
            }
            else
            {
                if (Target != null)
                    Drop();

                // With nothing to fight, a ranked man backs up the nearest comrade who has a fight.
                if (comrades != null && Backing == null)
                {
                    Combatant comrade = comrades.NearestToBack(position, reach, self);
                    if (comrade != null)
                        Back(comrade);
                }
            }
        }

        /// <summary>
        /// Takes the target's attack slot while he is in attack range, and hands it back as soon
        /// as he is not; says whether he holds one.
        /// </summary>
        public bool UpdateSlot(bool inAttackRange)
        {
            // A paired man keeps his slot whatever the range.
            if (paired)
                return true;

            if (!inAttackRange)
                ReturnSlot();
            else if (heldSlots == null && Target != null && Target.Slots.TryTake())
                heldSlots = Target.Slots;

            return heldSlots != null;
        }

        /// <summary>
        /// Takes over the fight of the comrade he backs, who then backs him in turn. Only when
        /// that comrade is in the ranks and paired with a live foe. True when he took the fight
        /// over.
        /// </summary>
        public bool Relieve()
        {
            Combatant their = Backing;
            if (their == null || !Valid(their, backingLife))
                return false;

            Targeting t = their.Targeting;
            if (t.comrades == null)
                return false;

            Combatant oldTarget = t.paired && Valid(t.Target, t.targetLife) ? t.Target : null;
            if (oldTarget == null)
                return false;

            // The comrade's Drop frees the foe's slot, and the foe's own Drop unpairs it. Without
            // both, StepIn's free-slot and not-paired checks would refuse the foe.
            Unback();
            t.Drop();
            if (oldTarget.Targeting != null && oldTarget.Targeting.Target == their)
                oldTarget.Targeting.Drop();

            StepIn(oldTarget);
            // If he is now paired, the comrade backs him. Otherwise the comrade looks again at
            // once.
            if (paired)
                t.Back(self);
            else
                t.timer = 0f;

            return paired;
        }

        /// <summary>
        /// Drops his paired fight and shuns his target for a while; the target, where it was
        /// paired with him, shuns him as well.
        /// </summary>
        public void GiveUp()
        {
            if (!paired)
                return;

            // paired is only ever set together with Target, so Target is not null here.
            Targeting t = Target.Targeting;
            if (self != null && t != null && Valid(Target, targetLife)
                && t.Target == self && t.paired)
            {
                t.shunned = self;
                t.shunnedLife = self.Life;
                t.shunnedFor = 0f;
            }

            shunned = Target;
            shunnedLife = targetLife;
            shunnedFor = 0f;
            LetGo();
        }

        public Vector3 RearSpot(float gap)
        {
            Vector3 back = Backing.Transform.position;
            Combatant foe = Backing.Targeting.Target;
            // The rear spot is on the side away from the comrade's foe. With no foe, or a foe
            // within 0.1 horizontally, it falls back to behind the comrade.
            Vector3 outside = foe != null ? back - foe.Transform.position : Vector3.zero;
            outside.y = 0f;
            if (outside.sqrMagnitude < 0.01f)
            {
                outside = -Backing.Transform.forward;
                outside.y = 0f;
            }

            return back + outside.normalized * gap;
        }

        public Combatant FrontFoe => Backing == null ? null : Backing.Targeting.Target;

        /// <summary>
        /// A combatant is still alive and in the life that was recorded for it.
        /// </summary>
        private static bool Valid(Combatant combatant, int life)
        {
            return combatant != null && combatant.Life == life && combatant.IsAlive;
        }

        /// <summary>
        /// The foe has turned to someone else and is not challenged by him.
        /// </summary>
        private bool Forsaken()
        {
            Targeting t = Target.Targeting;
            // Only a slot-using foe can forsake him.
            return t != null && t.usesSlots && t.Target != self && t.challenger != self;
        }

        private void Pick(Combatant opponent)
        {
            Unback();

            Target = opponent;
            targetLife = opponent.Life;
            if (!usesSlots)
                return;

            // A foe whose slots are not one at a time is targeted without a slot being taken here.
            // UpdateSlot takes one later, in attack range.
            if (!opponent.Slots.OneAtATime || !opponent.Slots.TryTake())
                return;

            heldSlots = opponent.Slots;
            paired = true;

            Targeting t = opponent.Targeting;
            // An already paired foe is not marked as challenged.
            if (self != null && t != null && t.usesSlots && !t.paired)
            {
                t.challenger = self;
                t.challengerLife = self.Life;
            }
        }

        private void Answer()
        {
            // The challenger is copied and cleared before Drop, which would otherwise clear it on
            // the target's side.
            Combatant answer = challenger;
            challenger = null;

            Drop();
            Pick(answer);
        }

        /// <summary>
        /// Takes up a fight with a foe that is alive, has a free slot and is not paired; a
        /// challenge the foe then holds from him is answered at once.
        /// </summary>
        private void StepIn(Combatant foe)
        {
            if (!foe.IsAlive || !foe.Slots.HasFree
                || (foe.Targeting != null && foe.Targeting.paired))
                return;

            Drop();
            // He is taking another fight, so a challenger aimed at him is released.
            if (Valid(challenger, challengerLife) && challenger.Targeting.Target == self)
                challenger.Targeting.LetGo();
            challenger = null;

            Pick(foe);

            // If the foe had challenged him, the foe answers at once, and the two are paired on
            // each other.
            if (paired && foe.Targeting != null && foe.Targeting.challenger == self)
                foe.Targeting.Answer();
        }

        private void Back(Combatant comrade)
        {
            Unback();

            Backing = comrade;
            backingLife = comrade.Life;
            // The link runs both ways. Unback clears the comrade's Second only while it still
            // points at him.
            comrade.Targeting.Second = self;
            comrade.Targeting.secondLife = self.Life;
        }

        private void Unback()
        {
            if (Backing != null && Backing.Life == backingLife
                && Backing.Targeting.Second == self)
                Backing.Targeting.Second = null;

            Backing = null;
        }

        private void Drop()
        {
            // Only a challenge this man made, against the target in the same life, is withdrawn.
            if (Target != null && Target.Life == targetLife && Target.Targeting != null
                && Target.Targeting.challenger == self)
                Target.Targeting.challenger = null;

            // ReturnSlot reads Target and targetLife, so it must run before Target is cleared.
            ReturnSlot();
            paired = false;
            Target = null;
        }

        public void LetGo()
        {
            Drop();
            timer = 0f;
        }

        /// <summary>
        /// Hands the slot back - if the man it was taken off is still in the same life.
        /// </summary>
        private void ReturnSlot()
        {
            if (heldSlots == null)
                return;

            // A target in a new life is not handed back a slot taken from the old one.
            if (Target != null && Target.Life == targetLife)
                heldSlots.Return();

            heldSlots = null;
        }
    }
}
