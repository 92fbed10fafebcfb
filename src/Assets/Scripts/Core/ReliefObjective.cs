using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>
    /// A moment of the battle that asks the player to go to where it is going
    /// badly, and the test of whether they did.
    ///
    /// After an opening wait, the English unit in most need is marked, and
    /// the Viking unit facing it becomes the presser. The player answers by
    /// killing enough of the presser's company, killing its leader, blasting
    /// it and seeing it waver or break, or destroying it. A marking whose
    /// window closes, or whose marked unit is destroyed, is a miss. A
    /// cooldown and a cap limit how often markings come.
    /// </summary>
    public class ReliefObjective
    {
        public ReliefObjective(ReliefData data)
        {
            this.data = data;
            Reset();
        }

        readonly ReliefData data;

        /// <summary>The unit the current marking points at; -1 when there is none.</summary>
        public int Target { get; private set; } = -1;
        /// <summary>The Viking unit the marking rides on; -1 when none.</summary>
        public int Presser { get; private set; } = -1;
        /// <summary>When the marking came up, on the field clock.</summary>
        public float MarkedAt { get; private set; } = -1f;
        /// <summary>When it was answered, on the same clock; -1 when it has not been.</summary>
        public float HelpedAt { get; private set; } = -1f;
        /// <summary>When a marking closed without an answer; -1 when none has.</summary>
        public float MissedAt { get; private set; } = -1f;

        /// <summary>Whether a marking is standing, with the window still to run.</summary>
        public bool Active => Current == Phase.Marked;
        /// <summary>What is left to a marking's window: how long the player has to go. 0 when there is no marking.</summary>
        public float Left => Current == Phase.Marked
            ? data.windowSeconds - MarkedFor
            : 0f;

        /// <summary>The answers counted against the current marking: the men of the presser's company
        /// killed, whether its leader was among them, and whether it has been blasted. Cleared with each
        /// new marking.</summary>
        public int Kills { get; private set; }
        public bool LeaderKilled { get; private set; }
        public bool Blasting { get; private set; }
        /// <summary>Whether every unit blasted was steady, and whether every one was still unbroken,
        /// when it was blasted.</summary>
        bool blastedSteady, blastedUnbroken;
        /// <summary>How long the current marking has been standing, on the field clock.</summary>
        public float MarkedFor { get; private set; }

        /// <summary>How many markings this battle has had: the cap.</summary>
        public int Marks { get; private set; }
        /// <summary>Where the objective stands.</summary>
        public Phase Current { get; private set; }
        /// <summary>The field clock: seconds since the last reset.</summary>
        float sinceClash;
        float cooldownLeft;

        /// <summary>
        /// Back to the first moments: a new battle on the reused objective.
        /// </summary>
        public void Reset()
        {
            sinceClash = 0f;
            cooldownLeft = 0f;
            Current = Phase.Idle;
            Target = Presser = -1;
            Marks = 0;
            ClearCount();
            MarkedFor = 0f;
            HelpedAt = MissedAt = MarkedAt = -1f;
        }

        /// <summary>Lays aside what the last marking counted.</summary>
        void ClearCount()
        {
            Kills = 0;
            LeaderKilled = false;
            Blasting = false;
            blastedSteady = blastedUnbroken = false;
        }

        /// <summary>
        /// A man is down at the company the marking rides on: a kill towards it.
        /// </summary>
        public void Killed(int company, bool leader)
        {
            // Kills outside a marking, or at any other company, count for nothing.
            if (Current != Phase.Marked || company != Presser) return;
            Kills++;
            if (leader) LeaderKilled = true;
        }

        /// <summary>
        /// A unit of the company the marking rides on has been blasted: notes
        /// whether it was steady, and whether it was still unbroken, at the time.
        /// </summary>
        public void Blasted(int company, BattleUnit unit)
        {
            if (Current != Phase.Marked || company != Presser) return;
            var first = !Blasting;
            Blasting = true;
            var steady = !unit.Wavering && !unit.Broken && !unit.Routed;
            var unbroken = !unit.Broken && !unit.Routed;
            // The first blast sets each flag, and later blasts can only clear it. One blast at a
            // wavering unit ends blastedSteady for the marking.
            if (first) blastedSteady = steady;
            else blastedSteady &= steady;
            if (first) blastedUnbroken = unbroken;
            else blastedUnbroken &= unbroken;
        }

        /// <summary>
        /// The Viking unit facing an English unit: unit i sits
        /// (i + 0.5) / englishCount of the way along the line, scaled to
        /// vikingCount and clamped to the Viking units.
        /// </summary>
        public static int PresserOf(int unit, int englishCount, int vikingCount)
        {
            // With unit 1 of 4 English against 6 Vikings, 1.5 / 4 × 6 = 2.25, giving unit 2.
            int at = (int)((unit + 0.5f) / englishCount * vikingCount);
            return at < 0 ? 0 : (at < vikingCount ? at : vikingCount - 1);
        }

        /// <summary>
        /// Advances the field clock, and either marks a unit when one is due
        /// or judges the standing marking: answered, missed when its window
        /// closes or the marked unit is destroyed, or still waiting.
        /// </summary>
        public Step Tick(float deltaTime, BattleUnit[] english, int englishCount,
            BattleUnit[] vikings, int vikingCount)
        {
            sinceClash += deltaTime;
            // The cooldown may run below zero, and only a positive value holds back a marking.
            if (cooldownLeft > 0f) cooldownLeft -= deltaTime;

            // After Helped or Missed, a new marking may come once the cooldown, cap and opening
            // wait allow.
            if (Current != Phase.Marked)
            {
                return TryMark(english, englishCount, vikings, vikingCount)
                    ? Step.Marked : Step.None;
            }

            MarkedFor += deltaTime;
            // The answer is judged before the miss, so an answer in the window's last frame still
            // counts. A destroyed target cannot be answered.
            if (english[Target].Strength > 0
                && Answer(vikings) == Step.Helped)
            {
                return Step.Helped;
            }
            if (MarkedFor >= data.windowSeconds
                || english[Target].Strength <= 0)
            {
                Current = Phase.Missed;
                MissedAt = sinceClash;
                cooldownLeft = data.cooldown;
                return Step.Missed;
            }
            return Step.None;
        }

        /// <summary>
        /// Whether the standing marking has been answered.
        /// </summary>
        public Step Answer(BattleUnit[] vikings)
        {
            if (Current != Phase.Marked) return Step.None;
            var presser = vikings[Presser];

            // A blast answers when it found the company steady and it has since
            // wavered or broken, or found it unbroken and it has since broken.
            bool blastAnswered = Blasting && (
                (blastedSteady && (presser.Wavering || presser.Broken || presser.Routed))
                || (blastedUnbroken && (presser.Broken || presser.Routed)));
            // A presser destroyed with at least one kill of the player's answers too.
            bool destroyed = presser.Strength <= 0 && Kills > 0;
            // Any one of four answers is enough: enough kills, the leader, a blast that told, or
            // the presser destroyed.
            if (Kills < data.helpKills && !LeaderKilled && !blastAnswered && !destroyed)
                return Step.None;

            Current = Phase.Helped;
            HelpedAt = sinceClash;
            cooldownLeft = data.cooldown;
            return Step.Helped;
        }

        /// <summary>
        /// Marks the English unit in most need, after the opening wait, and
        /// the nearest living Viking unit to the one facing it as its presser.
        /// </summary>
        bool TryMark(BattleUnit[] english, int englishCount,
            BattleUnit[] vikings, int vikingCount)
        {
            // A refusal here spends nothing, and TryMark is asked again next tick.
            if (Marks >= data.maxMarks) return false;
            if (cooldownLeft > 0f) return false;
            if (sinceClash < data.earliest) return false;

            // Among the living units, one not broken or routed is preferred
            // over one that is, and within the kind the lowest morale.
            var target = -1;
            var worst = float.PositiveInfinity;
            var targetBroken = true;
            for (int i = 0; i < englishCount; i++)
            {
                if (english[i].Strength <= 0) continue;
                var broken = english[i].Broken || english[i].Routed;
                // The first living unit is taken, then an unbroken unit replaces a broken pick.
                // Within the same kind, lower morale wins. A broken unit never replaces an
                // unbroken one.
                if (target < 0 || (!broken && targetBroken)
                    || (broken == targetBroken && english[i].Morale < worst))
                {
                    target = i;
                    worst = english[i].Morale;
                    targetBroken = broken;
                }
            }
            if (target < 0) return false;

            // When no living unit's morale is below markBelow, marking waits until markAt, not
            // just earliest.
            var tight = worst >= data.markBelow;
            if (tight && sinceClash < data.markAt) return false;

            var presserIdx = -1;
            var assigned = PresserOf(target, englishCount, vikingCount);
            // The search goes outward from the assigned unit, lower side first at each distance.
            // From 3 it tries 3, 2, 4, 1, 5.
            for (int step = 0; step < vikingCount && presserIdx < 0;
                step++)
            {
                if (assigned - step >= 0
                    && vikings[assigned - step].Strength > 0)
                {
                    presserIdx = assigned - step;
                }
                else if (assigned + step < vikingCount
                    && vikings[assigned + step].Strength > 0)
                {
                    presserIdx = assigned + step;
                }
            }
            // With no living Viking unit, nothing is marked and no mark is spent.
            if (presserIdx < 0) return false;

            Target = target;
            Presser = presserIdx;
            Current = Phase.Marked;
            Marks++;
            ClearCount();
            MarkedFor = 0f;
            MarkedAt = sinceClash;
            return true;
        }

        public enum Phase { Idle, Marked, Helped, Missed }

        /// <summary>
        /// What the field's state amounted to this frame. <see cref="None"/>
        /// means the objective is waiting, <see cref="Marked"/> that a unit has
        /// asked for the player, <see cref="Helped"/> that the player has
        /// answered, and <see cref="Missed"/> that the marking closed unanswered.
        /// </summary>
        public enum Step { None, Marked, Helped, Missed }
    }
}
