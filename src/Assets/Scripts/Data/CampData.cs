using UnityEngine;

namespace ChainmailAndLead
{
    [CreateAssetMenu(menuName = "Chainmail & Lead/Camp Data")]
    public class CampData : ScriptableObject
    {
        [System.Serializable]
        public struct Group
        {
            public EnemyData enemy;
            /// <summary>
            /// How many of this enemy the group holds.
            /// </summary>
            public int count;
        }

        public string displayName;
        public EnemyData captain;

        /// <summary>Overrides the captain's own name where set.</summary>
        public string captainName;

        public Group[] groups;

        /// <summary>
        /// What the company is called: captainName when set, otherwise the captain's
        /// own line.
        /// </summary>
        public string CaptainName =>
            string.IsNullOrEmpty(captainName) ? (captain != null ? captain.displayName : "") : captainName;
    }
}
