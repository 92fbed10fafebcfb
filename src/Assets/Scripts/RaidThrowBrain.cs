using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>
    /// The throwing rule, decided without a stage: how long to hold off, how
    /// long to wind up, and whether there is a throw left to make. Nothing
    /// aims and nothing is cast.
    /// </summary>
    public class RaidThrowBrain
    {
        public enum Step { None, Look, Swing, Release, Cancelled }

        private RaidThrowData data;
        private int throwsLeft;
        private float wait;
        private float windLeft;
        private bool winding;
        private bool swung;

        /// <summary>True while the javelin is out and the arm has not come up yet.</summary>
        public bool WindingUp => winding;
        public int ThrowsLeft => throwsLeft;

        public void Reset(RaidThrowData data, float roll)
        {
            this.data = data;
            throwsLeft = data.throwsPerMan;
            // The roll staggers the first look: 0.5 with lookEvery 2 gives 1 s.
            wait = roll * data.lookEvery;
            winding = false;
            swung = false;
        }

        /// <summary>
        /// While winding up, a man who can no longer act cancels the throw.
        /// </summary>
        public Step Tick(float dt, bool inRange, bool canAct)
        {
            if (winding)
            {
                if (!canAct)
                {
                    winding = false;
                    // A cancelled throw waits a full lookEvery before he looks again.
                    wait = data.lookEvery;
                    return Step.Cancelled;
                }

                windLeft -= dt;
                if (windLeft <= 0f)
                {
                    winding = false;
                    // A throw is used up only on release, so a cancelled one costs nothing from
                    // throwsLeft.
                    throwsLeft--;
                    wait = data.rethrowGap;
                    return Step.Release;
                }

                // Returned once per windup. If one tick takes windLeft past both swingLead and
                // zero, Release is returned and Swing never is.
                if (!swung && windLeft <= data.swingLead)
                {
                    swung = true;
                    return Step.Swing;
                }

                return Step.None;
            }

            if (throwsLeft <= 0)
            {
                return Step.None;
            }

            wait -= dt;
            if (wait > 0f)
            {
                return Step.None;
            }

            if (!inRange || !canAct)
            {
                // Ready, and answered as soon as he can.
                wait = 0f;
                return Step.None;
            }

            // Look only offers the throw; nothing winds up until Begin is called.
            wait = data.lookEvery;
            return Step.Look;
        }

        public void Begin()
        {
            // throwsLeft is not checked here.
            winding = true;
            windLeft = data.windUp;
            swung = false;
        }
    }
}
