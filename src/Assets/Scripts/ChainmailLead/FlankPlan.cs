using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>The course of a flank charge: a warning with a shout part way through,
    /// a march to the waypoint, then the strike. Plain logic only — the scene supplies
    /// the shout, the march and the attack; this says at which moment each happens.</summary>
    public class FlankPlan
    {
        public enum Phase
        {
            None,
            Warning,
            March,
            Strike
        }

        public enum Step
        {
            None,
            Shout,
            Depart,
            Strike
        }

        readonly float warnSeconds;
        readonly float shoutShare;
        readonly float marchTimeout;

        float clock;
        bool shouted;

        public Phase Current { get; private set; }

        /// <summary>One chance per point, taken or given up — never a second plan.</summary>
        public bool Spent { get; private set; }

        public bool HitPlayer { get; private set; }
        public Vector3 Waypoint { get; private set; }
        /// <summary>
        /// -1 means no unit is on the plan.
        /// </summary>
        public int Unit { get; private set; } = -1;

        public FlankPlan(float warnSeconds, float shoutShare, float marchTimeout)
        {
            this.warnSeconds = warnSeconds;
            this.shoutShare = shoutShare;
            this.marchTimeout = marchTimeout;
        }

        public void Reset()
        {
            Current = Phase.None;
            Spent = false;
            Unit = -1;
            clock = 0f;
            shouted = false;
        }

        /// <summary>Marks the chance spent without a plan.</summary>
        public void GiveUp()
        {
            Spent = true;
        }

        /// <summary>Starts the warning with the answer already decided.</summary>
        public void Begin(int unit, bool hitPlayer, Vector3 waypoint)
        {
            // Spent is set on Begin, so ending the plan early does not free the chance again.
            Spent = true;
            Current = Phase.Warning;
            Unit = unit;
            HitPlayer = hitPlayer;
            Waypoint = waypoint;
            clock = 0f;
            shouted = false;
        }

        /// <summary>Calls the plan off.</summary>
        public void End()
        {
            // Spent is left as it is; only Reset allows another plan this point.
            Current = Phase.None;
        }

        public Step Tick(float deltaTime, bool arrived)
        {
            switch (Current)
            {
                case Phase.Warning:
                    clock += deltaTime;
                    // Warning 4 s with share 0.5 shouts at 2 s. The shout takes its own tick, so
                    // Depart comes at the earliest on the next one.
                    if (!shouted && clock >= warnSeconds * shoutShare)
                    {
                        shouted = true;
                        return Step.Shout;
                    }
                    if (clock < warnSeconds) return Step.None;
                    Current = Phase.March;
                    // The same clock then times the march.
                    clock = 0f;
                    return Step.Depart;

                case Phase.March:
                    clock += deltaTime;
                    // Strikes on arrival or once the march timeout runs out, whichever is first.
                    if (!arrived && clock < marchTimeout) return Step.None;
                    // Strike is the last phase; further ticks return None.
                    Current = Phase.Strike;
                    return Step.Strike;

                default:
                    return Step.None;
            }
        }
    }
}
