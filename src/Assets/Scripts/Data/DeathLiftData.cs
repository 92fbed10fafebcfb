using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>
    /// How far a death pose sits below the man's feet, per avatar and animator state;
    /// 0 where none is listed.
    /// </summary>
    [CreateAssetMenu(menuName = "Chainmail & Lead/Death Lift Data")]
    public class DeathLiftData : ScriptableObject
    {
        [System.Serializable]
        public struct Lift
        {
            public Avatar avatar;
            public string state;
            public float metres;
        }

        public Lift[] lifts = new Lift[0];

        /// <summary>
        /// State hashes cached for the lifts array instance they were built from.
        /// </summary>
        private int[] stateHashes;
        private Lift[] hashedFor;

        public float Of(Avatar avatar, int stateHash)
        {
            // OnValidate clears hashedFor; a changed array re-hashes.
            if (hashedFor != lifts)
            {
                hashedFor = lifts;
                stateHashes = new int[lifts.Length];
                for (int i = 0; i < lifts.Length; i++)
                    stateHashes[i] = Animator.StringToHash(lifts[i].state);
            }

            // The first entry matching both avatar and state wins. Later duplicates are never
            // read.
            for (int i = 0; i < lifts.Length; i++)
                if (stateHashes[i] == stateHash && lifts[i].avatar == avatar)
                    return lifts[i].metres;

            return 0f;
        }

        void OnValidate()
        {
            hashedFor = null;
        }
    }
}
