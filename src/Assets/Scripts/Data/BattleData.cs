/*
 * A ScriptableObject asset holding one battle's setup: an array of Points, each listing Companies
 * that name a CampData, plus references to other data assets and a long run of numeric tuning
 * fields with defaults. The Min and Range attributes limit only what the inspector accepts, not
 * what code may assign.
 */
using UnityEngine;

namespace ChainmailAndLead
{
    [CreateAssetMenu(menuName = "Chainmail & Lead/Battle Data")]
    public class BattleData : ScriptableObject
    {
        /// <summary>
        /// Serializable, so Unity shows and saves it inline inside each Point's companies array.
        /// Copying the struct copies the CampData reference, not the asset itself.
        /// </summary>
        [System.Serializable]
        public struct Company
        {
            /// <summary>Who the company is, captain included.</summary>
            public CampData troops;

            /// <summary>How far this company starts ahead of its point (negative puts it behind).</summary>
            public float leaderAhead;
        }

        /// <summary>
        /// A serializable struct stored inline in the points array. The inspector keeps ranks at 1
        /// or more, while spacing, standOff and boss have no such limit.
        /// </summary>
        [System.Serializable]
        public struct Point
        {
            public string displayName;
            public Company[] companies;
            [Min(1)] public int ranks;
            public float spacing;
            public float standOff;
            public int boss;
        }

        /// <summary>How the English squads at a point are refilled.</summary>
        public enum Refill
        {
            /// <summary>No refilling.</summary>
            None,

            /// <summary>Each point refills a squad of its own.</summary>
            SquadEachPoint,
        }

        public Point[] points;
        public AllyData ally;
        public Refill refill;
        public MoraleData morale;
        public GeneralData vikingGeneral;
        public GeneralData englishGeneral;
        public ReliefData relief;
        public RaidThrowData raidThrow;
        public ThrowerData throwers;
        [Min(0)] public int raidSize;
        public VillageData village;

        [Header("Heavy Vikings")]
        public EnemyData raidHeavy;
        [Min(1)] public int englishCount = 150;
        [Min(1)] public int squadSize = 8;
        public float englishDepth = 20f;
        public float holdGap = 40f;
        public float chargeDistance = 20f;
        [Range(0f, 1f)] public float chargeShare = 0.6f;
        [Min(1)] public int atBlocker = 4;
        public float blockerTimeout = 30f;
        public float hurryOver = 20f;
        public float vikingAdvance = 12f;
        public float rankGap = 3f;
        public float spawnBehind = 70f;
        public float unseenSpawnDistance = 40f;
        public float waterLevel = 7.5f;
        [Min(0)] public int lastStand = 5;
        /// <summary>
        /// The inspector holds these four Range fields between 0 and 1, except brokenHealth, whose
        /// floor is 0.2.
        /// </summary>
        [Range(0f, 1f)] public float leaderlessDamage = 0.75f;
        [Range(0.2f, 1f)] public float brokenHealth = 0.6f;
        [Range(0f, 1f)] public float brokenStrike = 0.7f;
        [Range(0f, 1f)] public float brokenMiss = 0.25f;
        public float autoClashAfter = 25f;
        /// <summary>
        /// Defaults to -1, the only negative default among these fields.
        /// </summary>
        public int stageEndsAfterPoint = -1;
        [Min(1)] public int englishUnits = 5;
        public float raidFirstAfter = 20f;
        public float raidEvery = 45f;
        [Min(1)] public int raidFieldCap = 300;
        public float meleeAfter = 20f;
        /// <summary>
        /// An int with a Range attribute, so the inspector shows an integer slider from 2 to 16.
        /// </summary>
        [Range(2, 16)] public int meleeSpots = 8;
        public float meleeRegroup = 12f;
        public float meleeRadius = 7f;
        public float meleeDepth = 14f;

        [Header("What the player's fighting shows on screen")]
        public float newsSeconds = 3f;
        /// <summary>
        /// Holds a {0} composite-format placeholder, as slainNews does; relievedNews has none.
        /// </summary>
        public string brokenNews = "{0} BROKEN";
        public string relievedNews = "ENGLISH RELIEVED";
        public string slainNews = "{0} SLAIN";
        public float bannerFallSeconds = 1.5f;
        public float bannerFallTilt = 85f;
        public float bannerFallSink = 0.4f;
        public float bossBarNear = 60f;
        public float bossBarHurtSeconds = 10f;

        [Header("The war happens in front of the player")]
        [Min(0f)] public float frontRange = 60f;
        [Range(0f, 1f)] public float raidBrawlShare = 0.5f;
        [Min(1f)] public float raidBrawlRepick = 10f;
        [Range(0f, 1f)] public float frontShare = 0.6f;
        public float frontAheadMin = 15f;
        public float frontAheadMax = 30f;
        public float frontKeep = 25f;
        [Min(0.1f)] public float frontEvery = 1f;
        [Min(1)] public int frontPerStep = 25;

        [Header("No running off with his back to the player")]
        [Min(0f)] public float turnOnPlayerWithin = 30f;
        [Min(0f)] public float turnOnPlayerMargin = 2f;
        /// <summary>
        /// These three int fields default to 6, 24 and 3 and are each held at 1 or more;
        /// raidIdleBelow alone may be 0.
        /// </summary>
        [Min(1)] public int raidHeavyMinWave = 6;
        [Min(1)] public int raidHeavyTwoAt = 24;
        [Min(1)] public int raidHeavyPool = 3;
        [Min(0)] public int raidIdleBelow = 12;
    }
}
