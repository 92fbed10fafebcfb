/*
 * Runs a battle fought over a line of points. It lays out each point's Viking shield wall, brings
 * defenders up out of the player's view, and keeps an English line in front of them. It then
 * drives the charge, unit morale, a general's flank attack, grenade blasts, a scattered brawl,
 * raids drawn from later points and a village fight. Awake sizes every array once, for the largest
 * point plus all raid companies. Start wires spawners, pools and player events, then opens point
 * 0, and Update advances each subsystem every frame. Deaths and withdrawals feed PointArmy, whose
 * outcome flags start the charge or last stand, or finish the point. Spawned Vikings live in the
 * index-aligned lists vikings and companyOf, which are always shrunk by swap removal.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace ChainmailAndLead
{
    /// <summary>
    /// A negative execution order makes Unity call this component's Awake, Start and Update before
    /// those of components left at the default order of zero.
    /// </summary>
    [DefaultExecutionOrder(-10)]
    public class PointBattle : MonoBehaviour
    {
        [SerializeField] StageDirector director = null;
        [SerializeField] BattleData data = null;
        [SerializeField] Transform player = null;
        /// <summary>
        /// One entry per point, indexed by point number. The anchor places that point's wall, the
        /// banners are indexed by company, and hill and camp are handed to the hill throwers when
        /// the point opens. BuildRaid reads every later site, so this array must have at least as
        /// many entries as data.points.
        /// </summary>
        [SerializeField] Site[] sites = null;
        /// <summary>
        /// Indexed by English unit. FollowEnglishBanners keeps each banner behind its unit's leader
        /// and hides it while the unit has none.
        /// </summary>
        [SerializeField] GameObject[] englishBanners = Array.Empty<GameObject>();

        [Serializable]
        public struct Site
        {
            public Transform anchor;
            public GameObject[] banners;
            public Transform hill;
            public Transform camp;
        }

        /// <summary>
        /// Radius in metres used when snapping a wall post or spawn point to the navmesh; an
        /// unsnapped position is used as it stands.
        /// </summary>
        public const float GroundSearch = 10f;
        /// <summary>
        /// After the opening burst in Start, at most this many defenders, and separately this many
        /// raiders, come up per Update.
        /// </summary>
        const int vikingsPerFrame = 4;
        const float advanceSearch = 3f;
        const float bannerBehind = 1f;
        /// <summary>
        /// hiddenMargin deepens the camera's hidden depth. viewMargin is added in degrees to the
        /// half horizontal field of view, so a spawn just outside the frame edge still counts as
        /// seen.
        /// </summary>
        const float hiddenMargin = 2f, viewMargin = 10f;
        /// <summary>
        /// Seconds after a point opens, or after a raider is sent, before spawning relaxes the
        /// unseen test and may look for another place out of sight.
        /// </summary>
        const float unseenWait = 8f;
        /// <summary>
        /// The other-place search runs at most every 0.5 s. It aims 16 to 22 m from the player
        /// (distance plus a random share of spread) and snaps within 8 m of that aim.
        /// </summary>
        const float elsewhereEvery = 0.5f, elsewhereDistance = 16f, elsewhereSearch = 8f, elsewhereSpread = 6f;
        /// <summary>
        /// Brawl reassignments per frame, one budget shared by both sides; scatterRetry is the wait
        /// before trying again when too few brawl spots were found.
        /// </summary>
        const int scatterPerFrame = 50;
        const float scatterRetry = 10f;
        const float meleeSearch = 12f, meleeGround = 4f;
        /// <summary>
        /// Caps how many raiders get a fresh brawl goal in one StepFront pass, so navmesh sampling
        /// per step stays bounded.
        /// </summary>
        const int repicksPerStep = 8;
        const float frontReach = 150f;
        const float villageSearch = 6f, villageGround = 3f;
        /// <summary>
        /// flankSearch is the navmesh snapping radius for flank points. flankHolds is the length of
        /// the Flank command, long enough that StrikeFlank or EndFlank clears it first.
        /// </summary>
        const float flankSearch = 20f, flankHolds = 3600f;
        const float withdrawStepEvery = 0.25f, withdrawArrived = 3f;
        /// <summary>
        /// Written to NavMesh.pathfindingIterationsPerFrame in Start; it bounds how much path work
        /// Unity does per frame.
        /// </summary>
        const int pathfindingIterations = 500;

        PointArmy army;
        EnglishArmy englishArmy;
        EnemySpawner spawner;
        ObjectPool<Ally> allyPool;
        BannerDrop bannerDrop;
        CorpseYard<Ally> englishCorpses;
        Action<Enemy> onEnemyDied;
        Camera viewCamera;
        Transform view;
        /// <summary>
        /// Camera hidden depth plus hiddenMargin, and the half horizontal view angle in degrees,
        /// both set in Start and passed to every SpawnSight test.
        /// </summary>
        float hiddenDepth;
        float viewAngle;
        float openedAt;
        bool unseenWarned;
        /// <summary>
        /// English soldiers standing in the line. Village defenders are kept apart in
        /// villageEnglish and never enter this list.
        /// </summary>
        List<Ally> english;
        EnglishLine line;
        EnglishSpawner englishSpawner;
        LeaderWatch leaders;
        /// <summary>
        /// One BattleUnit per company of the current point, sized to the most companies any point
        /// has. Raid companies have no BattleUnit, so company indices at or past this length are
        /// skipped by every morale loop.
        /// </summary>
        BattleUnit[] vikingUnits;
        EnglishUnits englishUnits;
        /// <summary>
        /// Distance along forward from the anchor to the English front. Open sets it behind the
        /// wall, and SendEnglishOn moves it forward when the charge starts.
        /// </summary>
        float lineAlong;
        MoraleData morale;
        /// <summary>
        /// Time gathered since the last morale think; ThinkUnits receives the whole sum as its
        /// step.
        /// </summary>
        float unitClock;
        bool unitsThinking;
        PlayerGrenades grenades;
        Action<Vector3, float> onBlast;
        /// <summary>
        /// Scratch flags, one per unit, cleared at the start of each blast so a unit is shocked at
        /// most once however many of its men were caught.
        /// </summary>
        bool[] vikingBlasted;
        bool[] englishBlasted;
        GeneralBrain vikingGeneral;
        GeneralBrain englishGeneral;
        FlankPlan flank;
        NavMeshPath flankPath;
        /// <summary>
        /// Scratch arrays for NearestFit. unitCentre holds per-unit average positions only after
        /// NearestFit has run, and MarchFlank relies on nothing stale in them.
        /// </summary>
        Vector3[] unitCentre;
        int[] unitMen;
        /// <summary>
        /// flankFresh makes StepFlank skip the think in which the flank began. flankFollow makes
        /// the flank unit's banner trail its leader once the march has left.
        /// </summary>
        bool flankFresh;
        bool flankFollow;
        Health playerHealth;
        Action<Health> onPlayerHealth;
        /// <summary>
        /// lastPlayerHp gives the damage per health change. lastPlayerHurt is the time of the last
        /// hurt not caused by hill-thrower axes, which ConsiderFlank uses to judge whether the
        /// player is camping.
        /// </summary>
        float lastPlayerHp;
        float lastPlayerHurt;
        RaidThrowers raiders;
        PlayerCamera playerCamera;
        HillThrowers hillThrowers;
        ReliefObjective relief;
        GroundWatch ground;
        VolleyWatch volley;
        float clashAt;
        /// <summary>
        /// Number of Vikings now withdrawing. HandleEnemyDied and ReleaseWithdrawn lower it, and
        /// StepWithdrawals only runs while it is above zero or ground is being taken.
        /// </summary>
        int withdrawers;
        float nextWithdrawStep;
        bool groundTaking;
        ClashTimer clash;
        BlockedWay way;
        PoolPlan pools;

        /// <summary>
        /// Spawned Vikings and their company numbers, kept at equal length and index-aligned. Every
        /// removal goes through RemoveAtSwap on both lists at the same index.
        /// </summary>
        List<Enemy> vikings;
        List<int> companyOf;
        /// <summary>
        /// Per-slot layout of the current point's wall. These arrays are sized to the biggest wall,
        /// and only the first count entries from Open are meaningful.
        /// </summary>
        Vector3[] posts;
        EnemyData[] types;
        int[] companies;
        bool[] isLeader;
        /// <summary>
        /// Wall slots not yet spawned. Only the first pendingCount entries are live, and their
        /// order changes as spawned slots are swapped out.
        /// </summary>
        int[] pending;
        int pendingCount;
        int point;
        Vector3 forward;
        float halfWidth;
        Vector3 anchorAt;
        /// <summary>
        /// Furthest back and furthest forward extent of the wall along forward, measured from the
        /// anchor. Both start at zero, so the box always includes the anchor itself.
        /// </summary>
        float wallBack, wallFront;
        RaidPlan raid;
        /// <summary>
        /// Raid men from points 1 onward, flattened with each point's leaders before its men.
        /// raidNext is the next index a wave sends and raidEnd is one past the last unsent index.
        /// The village lowers raidEnd, so raiders are taken from both ends and the indices between
        /// them are still waiting.
        /// </summary>
        Vector3[] raidPosts;
        EnemyData[] raidTypes;
        int[] raidCompanies;
        bool[] raidLeaders;
        CampData[] raidTroops;
        /// <summary>
        /// Indices sent by a wave but not yet spawned; the first raidComingCount entries are live.
        /// </summary>
        int[] raidComing;
        int raidComingCount;
        int raidTotal, raidNext;
        float[] raidSentAt;
        bool[] raidBoss;
        int raidEnd;
        /// <summary>
        /// Next time an other-place search may run. Defender and raider spawning share this clock.
        /// </summary>
        float nextElsewhere;
        bool scattered;
        /// <summary>
        /// Parallel arrays of brawl ground points and their lateral offsets from the anchor; only
        /// the first meleeCount entries are valid.
        /// </summary>
        Vector3[] meleeSpot;
        float[] meleeAcross;
        int meleeCount;
        /// <summary>
        /// Countdown cursors through vikings and english for the frame-spread brawl reassignment
        /// started by Scatter.
        /// </summary>
        int scatterViking, scatterEnglish;
        float scatterRetryAt;
        bool scatterWarned;
        PointMorale pointMorale;
        /// <summary>
        /// Source point of each raid company, indexed by company minus the own-unit count; PointOf
        /// reads it.
        /// </summary>
        int[] raidPointOf;
        VillageData villageData;
        VillagePlan village;
        List<Ally> villageEnglish;
        Vector3[] villageSpot;
        int villageCount;
        Vector3[] villageEntry;
        int villageEntryCount;
        float villageNextStep;
        int villageEnglishIn;
        bool villageFull;
        bool villageOn, villageHunt;
        /// <summary>
        /// English positions cached for brawl picks and refreshed at most every elsewhereEvery
        /// seconds. A start time of -1 forces the first read to refresh. frontCursor walks english
        /// round-robin for drifts.
        /// </summary>
        Vector3[] frontAt;
        int frontAtCount;
        float frontAtTime = -1f;
        float frontNextStep;
        int frontCursor;

        // ---- what the setup reads --------------------------------------------

        public BattleData Data => data;

        public Faction PlayerSide => director.PlayerSide;
        public Faction EnemySide => director.EnemySide;
        public float RankGap => data.rankGap;
        /// <summary>
        /// Depth kept behind a rank: two rank gaps, so a gap of 1.5 gives 3.
        /// </summary>
        public float KeptDepth => 2f * data.rankGap;

        // ---- what the stage reads --------------------------------------------

        public int Left => army.Left;
        public int Total => army.Total;
        public int EnglishAlive => englishArmy.Alive;
        public int EnglishTotal => englishArmy.Total;
        public bool EnglishAllLost => englishArmy.Lost;
        /// <summary>
        /// Display name of the point now open, used for notices and the cleared message.
        /// </summary>
        public string PointName => data.points[point].displayName;

        /// <summary>
        /// Health of the leader whose bar the stage shows, or null when no leader is chosen.
        /// </summary>
        public Health Boss
        {
            get
            {
                int company = ShownLeader;
                return company < 0 ? null : leaders[company].Health;
            }
        }

        public CampData BossTroops
        {
            get
            {
                int company = ShownLeader;
                return company < 0 ? null : TroopsOf(company);
            }
        }

        public bool BossBarVisible
        {
            get
            {
                int company = ShownLeader;
                // The bar needs a chosen leader. BossBarRule then weighs whether only a remainder
                // is left, the squared distance from leader to player, and the seconds since that
                // leader was hurt against the configured limits.
                return company >= 0 && BossBarRule.Show(PointArmy.RemainderShown(army.Left, data.lastStand), (leaders[company].transform.position - player.position).sqrMagnitude, leaders.SinceHurt(company, Time.time), data.bossBarNear, data.bossBarHurtSeconds);
            }
        }

        /// <summary>
        /// Once only a remainder of the army is shown, the leader nearest the player is chosen.
        /// Otherwise, or when none is found, the point's boss company is chosen. -1 means no
        /// leader.
        /// </summary>
        int ShownLeader
        {
            get
            {
                if (PointArmy.RemainderShown(army.Left, data.lastStand))
                {
                    int mine = leaders.Nearest(player.position);
                    if (mine >= 0) return mine;
                }
                return leaders.BossCompany;
            }
        }

        /// <summary>
        /// Queued raiders are the span between the two cursors. Sent ones are those the waves took
        /// from the front plus those the village drew from the back. With 30 in total, raidNext 10
        /// and raidEnd 26, 16 are waiting and 14 are sent, 10 by waves and 4 by the village.
        /// </summary>
        public int RaidWaiting => raidEnd - raidNext;
        public int RaidSent => raidNext + raidTotal - raidEnd;
        /// <summary>
        /// Counts everyone the enemy side has or owes in the field: spawned men, unspawned
        /// defenders, sent raiders not yet up, and hill throwers. Raid pacing and the village draw
        /// compare it against data.raidFieldCap.
        /// </summary>
        public int InField => vikings.Count + pendingCount + raidComingCount + (hillThrowers != null ? hillThrowers.Men.Count : 0);

        /// <summary>
        /// Companies below the own-unit count belong to the open point. Higher numbers index
        /// raidTroops after taking away that count, so with 4 own units, company 6 reads
        /// raidTroops[2].
        /// </summary>
        public CampData TroopsOf(int company) => company < vikingUnits.Length ? data.points[point].companies[company].troops : raidTroops[company - vikingUnits.Length];

        public int PointCount => sites.Length;
        public Vector3 PointAt(int index) => sites[index].anchor.position;
        public int CurrentPoint => army.Point;
        public bool CurrentCleared => army.Current == PointArmy.State.Cleared;

        /// <summary>
        /// Counts routing men on both sides, whether spawned Vikings or English in the line.
        /// </summary>
        public int CountRouting()
        {
            int count = 0;
            for (int i = 0; i < vikings.Count; i++) if (vikings[i].Routing) count++;
            for (int i = 0; i < english.Count; i++) if (english[i].Routing) count++;
            return count;
        }

        /// <summary>
        /// Company of the man at the given index of InScene; the two lists share indices.
        /// </summary>
        public int CompanyOf(int inScene) => companyOf[inScene];

        public int Companies => leaders.Companies;
        public Enemy Leader(int company) => leaders[company];

        public bool LastStand => army.Current == PointArmy.State.LastStand;

        public IReadOnlyList<Enemy> InScene => vikings;
        public IReadOnlyList<Ally> EnglishInScene => english;

        public Vector3 EnglishFront => line.Ground;
        public Vector3 EnglishBack => line.Forward;
        public float EnglishHalfWidth => line.HalfWidth;

        /// <summary>
        /// True before the charge, while the wall is forming or standing.
        /// </summary>
        public bool Holding => army.Current == PointArmy.State.Opening || army.Current == PointArmy.State.Holding;

        public bool WayBlocked => way.Blocked;
        public bool Clashing => army.Current == PointArmy.State.Clash || army.Current == PointArmy.State.LastStand;

        public int VikingUnitCount => vikingUnits.Length;
        public BattleUnit VikingUnit(int company) => vikingUnits[company];
        public EnglishUnits EnglishUnits => englishUnits;

        /// <summary>
        /// Counts living units on both sides that hold the given order; units at zero strength are
        /// left out.
        /// </summary>
        public int CountOrder(UnitOrder order)
        {
            int count = 0;
            for (int i = 0; i < vikingUnits.Length; i++)
                if (vikingUnits[i].Strength > 0 && vikingUnits[i].Order == order) count++;
            for (int i = 0; i < englishUnits.Count; i++)
                if (englishUnits[i].Strength > 0 && englishUnits[i].Order == order) count++;
            return count;
        }

        public int CountBroken()
        {
            int count = 0;
            for (int i = 0; i < vikingUnits.Length; i++)
                if (vikingUnits[i].Strength > 0 && vikingUnits[i].Broken) count++;
            for (int i = 0; i < englishUnits.Count; i++)
                if (englishUnits[i].Strength > 0 && englishUnits[i].Broken) count++;
            return count;
        }

        /// <summary>
        /// Mean offset of the living units on one side, or 0 when that side has none standing.
        /// AverageMorale below works the same way.
        /// </summary>
        public float AverageOffset(bool vikingsSide)
        {
            float total = 0f;
            int count = 0;
            if (vikingsSide)
            {
                for (int i = 0; i < vikingUnits.Length; i++)
                    if (vikingUnits[i].Strength > 0) { total += vikingUnits[i].Offset; count++; }
            }
            else
            {
                for (int i = 0; i < englishUnits.Count; i++)
                    if (englishUnits[i].Strength > 0) { total += englishUnits[i].Offset; count++; }
            }
            return count > 0 ? total / count : 0f;
        }

        public float AverageMorale(bool vikingsSide)
        {
            float total = 0f;
            int count = 0;
            if (vikingsSide)
            {
                for (int i = 0; i < vikingUnits.Length; i++)
                    if (vikingUnits[i].Strength > 0) { total += vikingUnits[i].Morale; count++; }
            }
            else
            {
                for (int i = 0; i < englishUnits.Count; i++)
                    if (englishUnits[i].Strength > 0) { total += englishUnits[i].Morale; count++; }
            }
            return count > 0 ? total / count : 0f;
        }

        /// <summary>
        /// Counts living units on both sides that are in disorder.
        /// </summary>
        public int CountDisorder()
        {
            int count = 0;
            for (int i = 0; i < vikingUnits.Length; i++)
                if (vikingUnits[i].Strength > 0 && vikingUnits[i].InDisorder) count++;
            for (int i = 0; i < englishUnits.Count; i++)
                if (englishUnits[i].Strength > 0 && englishUnits[i].InDisorder) count++;
            return count;
        }

        /// <summary>
        /// Running totals from morale thinks and from the latest grenade blast. BlastMen and
        /// BlastUnits are overwritten by each blast rather than summed.
        /// </summary>
        public int RoutsTotal { get; private set; }
        public int RalliesTotal { get; private set; }
        public int BlastMen { get; private set; }
        public int BlastUnits { get; private set; }

        public bool FlankOnPlayer => flank.HitPlayer;
        public FlankPlan.Phase FlankPhase => flank.Current;
        public int FlankUnit => flank.Unit;
        public Vector3 FlankWaypoint => flank.Waypoint;

        public float PlayerDamage { get; private set; }

        public float PlayerDamageByAxes { get; private set; }

        public RaidThrowers Raiders => raiders;

        public UnityEngine.Transform View => view;

        public HillThrowers Throwers => hillThrowers;

        public GeneralBrain VikingGeneral => vikingGeneral;
        public GeneralBrain EnglishGeneral => englishGeneral;

        /// <summary>
        /// Rout distance from the morale data, or 0 when the battle runs without morale.
        /// </summary>
        public float RoutBack => morale != null ? morale.routBack : 0f;

        /// <summary>
        /// Relief readouts fall back to inactive values (false, 0 or -1) when no relief data was
        /// given and relief is null.
        /// </summary>
        public bool ReliefActive => relief != null && relief.Active;
        public float ReliefLeft => relief != null ? relief.Left : 0f;
        public int ReliefTarget => relief != null ? relief.Target : -1;
        public int ReliefPresser => relief != null ? relief.Presser : -1;
        public int ReliefKills => relief != null ? relief.Kills : 0;
        public Vector3 ReliefAt { get; private set; }

        public float ReliefRadius { get; private set; }

        public float ClashAt => clashAt;

        public int BrokenTotal { get; private set; }
        public bool PointIsBroken(int p) => pointMorale.Broken(p);

        public int WithdrawnTotal { get; private set; }
        public int Withdrawing => withdrawers;

        public int LeftAtGround { get; private set; }
        public float PastShare { get; private set; }
        public float FightShare { get; private set; }
        public bool GaveUpByFallback { get; private set; }

        public ReliefObjective.Phase ReliefPhase => relief == null ? ReliefObjective.Phase.Idle : relief.Current;

        /// <summary>
        /// Returns null for any unit index outside the banner array.
        /// </summary>
        public GameObject EnglishBanner(int unit) => unit < 0 || unit >= englishBanners.Length ? null : englishBanners[unit];

        /// <summary>
        /// Times of the latest events, with -1 meaning it has not happened yet. Open resets the
        /// flank, falter and ground times, and ResetRelief resets the three relief times.
        /// VolleyWarnedAt and LastBrokenAt are never reset.
        /// </summary>
        public float FlankHornAt { get; private set; } = -1f;
        public float FlankLeftAt { get; private set; } = -1f;
        public float FlankStruckAt { get; private set; } = -1f;
        public float VolleyWarnedAt { get; private set; } = -1f;
        public float ReliefMarkedAt { get; private set; } = -1f;
        public float ReliefHelpedAt { get; private set; } = -1f;
        public float ReliefMissedAt { get; private set; } = -1f;
        public float LastBrokenAt { get; private set; } = -1f;
        public float GroundTakenAt { get; private set; } = -1f;
        public float PointClearedAt { get; private set; } = -1f;
        public float FalterAt { get; private set; } = -1f;
        public int FalterCompany { get; private set; } = -1;

        // ---- events a setup subscribes to ------------------------------------

        public event Action Changed;
        public event Action<Vector3> UnitRallied;
        public event Action<Vector3> FlankWarned;
        public event Action<Vector3> HeavyCame;
        public event Action<Vector3> FlankShouted;
        public event Action<Vector3> PlayerStruck;
        public event Action<Vector3> ThrowPassed;
        public event Action<Vector3> VolleyWarned;
        public event Action<WarNews.Kind, int> News;
        public event Action<Vector3> PointBroken;
        public event Action<Vector3> FrontFaltered;
        public event Action<Vector3> ReliefMarked;
        public event Action<Vector3> ReliefHelped;
        public event Action<Vector3> ReliefMissed;
        public event Action ReliefEnded;
        public event Action ChargeStarted;
        public event Action EnglishLost;

        // ---- setup ------------------------------------------------------------

        void Awake()
        {
            // Sizes the per-point arrays to the largest wall and the most companies, so Open can
            // reuse them for every point without allocating.
            int mostMen = 0;
            int mostCompanies = 0;
            foreach (BattleData.Point p in data.points)
            {
                mostMen = Mathf.Max(mostMen, ShieldWall.Count(p));
                mostCompanies = Mathf.Max(mostCompanies, p.companies.Length);
            }

            // Raids need a positive raid size and more than one point. The points after the first
            // then make up the raid reserve, and FinishPoint ends the stage after the first point.
            bool raids = data.raidSize > 0 && data.points.Length > 1;
            int raidMen = 0;
            int raidCompanyCount = 0;
            if (raids)
            {
                for (int p = 1; p < data.points.Length; p++)
                {
                    raidMen += ShieldWall.Count(data.points[p]);
                    raidCompanyCount += data.points[p].companies.Length;
                }
            }
            // Expected number of Vikings in the field at once, used as starting list capacity: the
            // biggest wall, or the raid field cap if that is larger.
            int fieldCap = raids ? Mathf.Max(mostMen, data.raidFieldCap) : mostMen;

            posts = new Vector3[mostMen];
            types = new EnemyData[mostMen];
            companies = new int[mostMen];
            isLeader = new bool[mostMen];
            pending = new int[mostMen];
            vikings = new List<Enemy>(fieldCap);
            companyOf = new List<int>(fieldCap);
            // Leaders are watched for own and raid companies alike, so company numbers from
            // BuildRaid index this watcher directly.
            leaders = new LeaderWatch(mostCompanies + raidCompanyCount, RaiseChanged);

            morale = data.morale;
            // Without morale data every unit starts at morale 1 with a viking shock of 1, and
            // vikings never stand.
            float startMorale = morale != null ? morale.startMorale : 1f;
            float shock = morale != null ? morale.vikingShock : 1f;
            vikingUnits = new BattleUnit[mostCompanies];
            for (int i = 0; i < mostCompanies; i++)
                vikingUnits[i] = new BattleUnit(startMorale, shock, true, morale != null && morale.vikingsStand);
            englishUnits = new EnglishUnits(data.englishUnits, startMorale);
            vikingBlasted = new bool[mostCompanies];
            englishBlasted = new bool[data.englishUnits];
            onBlast = HandleBlast;
            clash = new ClashTimer(data.autoClashAfter);

            if (data.vikingGeneral != null) vikingGeneral = new GeneralBrain(data.vikingGeneral, 20261006);
            if (data.englishGeneral != null) englishGeneral = new GeneralBrain(data.englishGeneral, 1066);
            GeneralData general = data.vikingGeneral;
            // Without a Viking general the flank plan still gets fixed timings, so code that reads
            // flank need not check for null.
            flank = general != null ? new FlankPlan(general.warnSeconds, general.shoutAt, general.marchTimeout) : new FlankPlan(4f, 0.5f, 60f);
            flankPath = new NavMeshPath();
            unitCentre = new Vector3[mostCompanies];
            unitMen = new int[mostCompanies];
            onPlayerHealth = HandlePlayerHealth;

            bannerDrop = new BannerDrop(mostCompanies, data.bannerFallSeconds, data.bannerFallTilt, data.bannerFallSink);
            englishArmy = new EnglishArmy(data.englishCount, data.refill, data.squadSize, data.chargeShare);
            // English capacity is what the army can field over all points; frontAt is sized to
            // match so the brawl cache never overflows.
            english = new List<Ally>(englishArmy.Most(data.points.Length));
            line = new EnglishLine(english);
            frontAt = new Vector3[english.Capacity];

            // Relief, ground and volley watchers exist only with relief data, so every use of them
            // checks for null.
            if (data.relief != null)
            {
                relief = new ReliefObjective(data.relief);
                ground = new GroundWatch(data.relief);
                volley = new VolleyWatch(data.relief, mostCompanies);
            }

            // PointArmy counts raid companies as well, because raid leaders falling or raiders
            // dying report through it.
            army = new PointArmy(data.points.Length, mostCompanies + raidCompanyCount, data.lastStand, data.leaderlessDamage);
            pointMorale = new PointMorale(data.points.Length);
            if (raids)
            {
                raid = new RaidPlan(data.raidSize, data.raidFirstAfter, data.raidEvery, data.raidFieldCap, data.raidIdleBelow);
                // BuildRaid sets point morale for every raid point, so it must run after
                // pointMorale has been created.
                BuildRaid(raidMen, raidCompanyCount, mostCompanies);
            }

            way = new BlockedWay(data, english);
            onEnemyDied = HandleEnemyDied;
            meleeSpot = new Vector3[data.meleeSpots];
            meleeAcross = new float[data.meleeSpots];

            // The village fight needs raids, village data and at least one spot.
            if (raids && data.village != null && data.village.spots.Length != 0)
            {
                villageData = data.village;
                village = new VillagePlan(villageData);
                villageSpot = new Vector3[villageData.spots.Length];
                villageEntry = new Vector3[villageData.entries.Length];
                villageEnglish = new List<Ally>(village.EnglishCap);
            }
        }

        /// <summary>
        /// Lays out every later point's wall at its own site and copies it into the flat raid
        /// arrays. Raid companies are numbered on from firstCompany, point by point. With
        /// firstCompany 3, a point 1 with two companies and a point 2 with three, point 1 gets 3
        /// and 4, point 2 gets 5, 6 and 7, and raidTroops fills 0 to 4.
        /// </summary>
        void BuildRaid(int men, int companyCount, int firstCompany)
        {
            raidPosts = new Vector3[men];
            raidTypes = new EnemyData[men];
            raidCompanies = new int[men];
            raidLeaders = new bool[men];
            raidSentAt = new float[men];
            raidBoss = new bool[men];
            raidComing = new int[men];
            raidTroops = new CampData[companyCount];
            raidPointOf = new int[companyCount];

            int next = 0;
            int company = firstCompany;
            for (int p = 1; p < data.points.Length; p++)
            {
                BattleData.Point at = data.points[p];
                int count = ShieldWall.Count(at);
                var wallPosts = new Vector3[count];
                var wallTypes = new EnemyData[count];
                var wallCompanies = new int[count];
                var wallLeaders = new bool[count];
                Transform anchor = sites[p].anchor;
                Vector3 ahead = anchor.forward;
                ahead.y = 0f;
                ahead.Normalize();
                // Facing is flattened to the ground plane before layout, so a tilted anchor does
                // not tilt the wall.
                ShieldWall.Layout(at, anchor.position, ahead, wallPosts, wallTypes, wallCompanies, wallLeaders, out float width);

                // Leaders first, then their men.
                for (int pass = 0; pass < 2; pass++)
                {
                    for (int j = 0; j < count; j++)
                    {
                        if (wallLeaders[j] != (pass == 0)) continue;
                        raidPosts[next] = wallPosts[j];
                        raidTypes[next] = wallTypes[j];
                        raidCompanies[next] = company + wallCompanies[j];
                        raidLeaders[next] = wallLeaders[j];
                        // A raider is a boss only if it is a leader and its point-local company is
                        // that point's boss company.
                        raidBoss[next] = wallLeaders[j] && wallCompanies[j] == at.boss;
                        next++;
                    }
                }

                // Each raid point's morale starts from its own leader count, so losing all of
                // those leaders can break that point.
                int leaderCount = 0;
                for (int j = 0; j < count; j++) if (wallLeaders[j]) leaderCount++;
                pointMorale.Set(p, leaderCount);

                for (int c = 0; c < at.companies.Length; c++)
                {
                    raidTroops[company - firstCompany + c] = at.companies[c].troops;
                    raidPointOf[company - firstCompany + c] = p;
                }
                company += at.companies.Length;
            }
            // raidTotal is the number of raid men written; Open resets the cursors from it.
            raidTotal = next;
        }

        void Start()
        {
            NavMesh.pathfindingIterationsPerFrame = pathfindingIterations;
            viewCamera = Camera.main;
            // Without a main camera the player's transform stands in as the eye, and the view
            // angle falls back to 90 degrees.
            view = viewCamera != null ? viewCamera.transform : player;
            hiddenDepth = SpawnSight.HiddenDepth(viewCamera) + hiddenMargin;
            // Half the horizontal field of view plus the margin. A vertical field of 60 at aspect
            // 16:9 gives about 91.5 horizontal, so about 45.7 + 10 = 55.7 degrees.
            viewAngle = viewCamera != null ? 0.5f * Camera.VerticalToHorizontalFieldOfView(viewCamera.fieldOfView, viewCamera.aspect) + viewMargin : 90f;

            spawner = director.Spawner;
            spawner.TurnWithin = data.turnOnPlayerWithin;
            spawner.TurnMargin = data.turnOnPlayerMargin;
            // Reserves enemy capacity for the biggest wall, or the raid cap if larger, plus any
            // hill throwers, ahead of spawning.
            director.EnemySide.Reserve((raid != null ? Mathf.Max(posts.Length, data.raidFieldCap) : posts.Length) + (data.throwers != null ? data.throwers.count : 0));
            int villageEnglishCap = village != null ? village.EnglishCap : 0;
            director.PlayerSide.Reserve(english.Capacity + villageEnglishCap + 1);

            allyPool = new ObjectPool<Ally>(data.ally.prefab, transform, 0);
            englishCorpses = new CorpseYard<Ally>(EnemySpawner.MostCorpses, EnemySpawner.LyingCorpses, KindOfEnglish, IsSinking, Sink, TakeAway);
            englishSpawner = new EnglishSpawner(this, data, line, leaders, englishUnits, allyPool, english, view, player, hiddenDepth, viewAngle);
            pools = new PoolPlan(data, spawner, allyPool);

            // Every banner starts hidden; SpawnViking shows a company's banner when its leader
            // appears.
            foreach (Site site in sites)
                foreach (GameObject banner in site.banners)
                    if (banner != null) banner.SetActive(false);
            foreach (GameObject banner in englishBanners)
                if (banner != null) banner.SetActive(false);

            // Both subscriptions use stored delegates so OnDestroy can remove the same instances.
            if (player.TryGetComponent(out grenades)) grenades.Exploded += onBlast;
            if (player.TryGetComponent(out playerHealth))
            {
                lastPlayerHp = playerHealth.Current;
                playerHealth.Changed += onPlayerHealth;
            }

            if (data.throwers != null)
            {
                hillThrowers = new HillThrowers(data.throwers, spawner, player, playerHealth, english, line, data.rankGap, director.NotifyKill);
                hillThrowers.Warned += HandleVolleyWarned;
            }

            // Raid throwers need a raid, a projectile and the player's Health, since hits are
            // applied to it.
            if (raid != null && data.raidThrow != null && data.raidThrow.projectilePrefab != null && playerHealth != null)
            {
                raiders = new RaidThrowers(data.raidThrow, spawner, player, playerHealth);
                raiders.PlayerHit += HandlePlayerStruck;
                raiders.NearMissed += HandleThrowPassed;
                playerCamera = viewCamera != null ? viewCamera.GetComponent<PlayerCamera>() : null;
            }

            // Order matters. Open lays out the wall and fills pending, the opening spawn then
            // brings up every defender at once without any sight test, and only after that do the
            // English fill and the pools get planned from the real counts.
            Open(0);
            SpawnVikings(int.MaxValue, true);
            englishSpawner.FillOpening();
            pools.Plan(sites[0].anchor.position, vikings, line.Ground, englishArmy.Most(data.points.Length) + villageEnglishCap, english.Count + englishSpawner.ToCome, hillThrowers != null ? hillThrowers.Men : null);
        }

        void Open(int index)
        {
            // At this point the field point still holds the previous index, so this hides the
            // outgoing point's banners (on the first call, point 0's own).
            foreach (GameObject banner in sites[point].banners)
                if (banner != null) banner.SetActive(false);

            point = index;
            openedAt = Time.time;
            unseenWarned = false;

            Transform anchor = sites[index].anchor;
            forward = anchor.forward;
            forward.y = 0f;
            forward.Normalize();
            // Layout fills the shared slot arrays and returns how many slots this point uses; the
            // spawner makes room for those types first.
            int count = ShieldWall.Layout(data.points[index], anchor.position, forward, posts, types, companies, isLeader, out halfWidth);
            spawner.MakeRoom(types, count);
            army.Open(index, count);

            // The raid queue is rebuilt only when point 0 opens. Every raider is added to the
            // army's count as reinforcement.
            if (raid != null && index == 0)
            {
                raid.Reset();
                raidNext = 0;
                raidEnd = raidTotal;
                raidComingCount = 0;
                army.Reinforce(raidTotal);
            }

            for (int i = 0; i < count; i++) pending[i] = i;
            pendingCount = count;

            // StandDown runs before the units reset, so banners of routed units move back, and any
            // flank or relief still running from the old point is ended.
            StandDown();
            for (int i = 0; i < vikingUnits.Length; i++) vikingUnits[i].Reset();
            for (int i = 0; i < count; i++) vikingUnits[companies[i]].Join(isLeader[i]);
            englishUnits.Reset();
            for (int i = 0; i < english.Count; i++) englishUnits.Came(english[i]);
            leaders.Open();
            hillThrowers?.OpenPoint(sites[index].hill, sites[index].camp, forward);
            clash.Reset();
            ResetRelief();

            withdrawers = 0;
            groundTaking = false;
            WithdrawnTotal = 0;
            ground?.Reset();
            volley?.Reset();
            FalterAt = -1f;
            FalterCompany = -1;
            GroundTakenAt = PointClearedAt = -1f;
            GaveUpByFallback = false;

            vikingGeneral?.Reset();
            englishGeneral?.Reset();
            flank.Reset();
            flankFollow = false;
            FlankHornAt = FlankLeftAt = FlankStruckAt = -1f;
            lastPlayerHurt = Time.time;
            way.Open(data.points[index]);

            anchorAt = anchor.position;
            wallBack = 0f;
            wallFront = 0f;
            // wallBack and wallFront end as the wall's extent along forward, for the charge and
            // flank nearness boxes.
            for (int i = 0; i < count; i++)
            {
                float along = Vector3.Dot(posts[i] - anchorAt, forward);
                wallBack = Mathf.Min(wallBack, along);
                wallFront = Mathf.Max(wallFront, along);
            }
            lineAlong = wallFront + data.holdGap;
            line.Open(anchorAt, forward, halfWidth, lineAlong);
            englishSpawner.Open(englishArmy.Opened(index), index == 0);
            for (int i = 0; i < english.Count; i++)
            {
                english[i].Calm();
                english[i].EndMelee();
            }

            scattered = false;
            meleeCount = 0;
            villageCount = 0;
            villageEntryCount = 0;
            villageOn = false;
            villageHunt = false;
            villageFull = false;
            villageEnglishIn = 0;
            scatterViking = scatterEnglish = 0;
            scatterRetryAt = 0f;
            scatterWarned = false;

            // Point morale starts from the open point's leader count; each leader that later falls
            // or withdraws lowers it.
            int leaderCount = 0;
            for (int i = 0; i < count; i++) if (isLeader[i]) leaderCount++;
            pointMorale.Set(index, leaderCount);
            Changed?.Invoke();
        }

        // ---- every frame --------------------------------------------------------

        void Update()
        {
            // The English line's per-frame state is reset before anything this frame reads it.
            line.NewFrame();

            if (Holding && army.Current == PointArmy.State.Holding && clash.WantsFormedCheck(Time.time) && EnglishFormed())
                clash.Formed(Time.time);

            // Charges early if any Viking is below full health, or if the player comes near the
            // wall-and-line box while the English are formed. Otherwise the clash timer may force
            // the charge.
            if (Holding && (PlayerHurtOne() || (NearBattle(player.position, anchorAt, forward, halfWidth, wallBack, wallFront + data.holdGap + data.englishDepth, data.chargeDistance) && EnglishFormed())))
                Charge();
            else if (Holding && clash.Due(Time.time) && army.Charge())
                StartCharge();

            // Morale is thought about only in the clash with English alive. Time gathers between
            // thinks and the whole sum is passed on: at 60 fps with thinkEvery 0.5, about every 30
            // frames with a step near 0.5.
            if (morale != null && army.Current == PointArmy.State.Clash && englishArmy.Alive > 0)
            {
                unitsThinking = true;
                unitClock += Time.deltaTime;
                if (unitClock >= morale.thinkEvery)
                {
                    ThinkUnits(unitClock);
                    unitClock = 0f;
                }
            }
            else if (unitsThinking)
            {
                StandDown();
            }

            // The brawl starts meleeAfter seconds into the clash, if English remain, the way is
            // not blocked and no retry wait is running.
            if (!scattered && data.meleeAfter > 0f && army.Current == PointArmy.State.Clash && englishArmy.Alive > 0 && !way.Blocked && Time.time - clashAt >= data.meleeAfter && Time.time >= scatterRetryAt)
                Scatter();
            if (scatterViking > 0 || scatterEnglish > 0) StepScatter();
            if (raid != null) StepFront();
            if (villageCount > 0) StepVillage();

            hillThrowers?.Tick(Time.deltaTime);
            raiders?.Tick(Time.deltaTime);

            // Withdrawal arrivals are checked only every withdrawStepEvery seconds, while someone
            // withdraws or ground is being taken.
            if ((withdrawers > 0 || groundTaking) && Time.time >= nextWithdrawStep) StepWithdrawals();

            SpawnVikings(vikingsPerFrame, false);
            if (raid != null) StepRaid();

            float sinceOpen = Time.time - openedAt;
            // Past unseenWait the English fill may relax its sight rule, and once stuck it may try
            // other places.
            englishSpawner.Fill(sinceOpen >= unseenWait, SpawnSight.Stuck(sinceOpen, unseenWait));
            if (!Holding) way.SendAtBlocker();

            leaders.Watch(Time.time);
            if (bannerDrop.Falling > 0) bannerDrop.Step(Time.time);
            FollowEnglishBanners();
            FollowFlankBanner();
            pools.Grow();
        }

        // ---- raids --------------------------------------------------------------

        void StepRaid()
        {
            // Waves are planned only during the clash, and only while pools are ready and the
            // village is not full. The last argument is the field minus village men, or -1 when
            // there is no village fight.
            if (Clashing)
            {
                raid.Begin(Time.time);
                int due = pools.Ready && !villageFull
                    ? raid.Due(Time.time, InField, RaidWaiting, BrokenTotal >= data.points.Length, villageCount > 0 ? Mathf.Max(0, InField - village.Vikings) : -1)
                    : 0;
                if (due > 0)
                {
                    MakeHeavy(raidNext, due);
                    for (int i = 0; i < due; i++)
                    {
                        raidSentAt[raidNext] = Time.time;
                        raidComing[raidComingCount++] = raidNext++;
                    }
                }
            }
            // Raiders already sent keep coming up even after the clash ends.
            SpawnRaiders(vikingsPerFrame);
        }

        /// <summary>
        /// Turns the last eligible men of a wave into the heavy type, walking back from the end
        /// until the per-wave quota is spent. raidTypes is changed in place, so the heavy type
        /// sticks to that slot.
        /// </summary>
        void MakeHeavy(int first, int count)
        {
            if (data.raidHeavy == null) return;
            int heavies = HeavyRaid.PerWave(count, data.raidHeavyMinWave, data.raidHeavyTwoAt);
            for (int i = first + count - 1; i >= first && heavies > 0; i--)
            {
                if (HeavyRaid.Eligible(raidLeaders[i], raidTypes[i]))
                {
                    raidTypes[i] = data.raidHeavy;
                    heavies--;
                }
            }
        }

        /// <summary>
        /// Brings up at most most sent raiders this frame. A spawned entry is replaced by the
        /// queue's last, and i stays put so that moved entry is tested next; order in the queue is
        /// not kept.
        /// </summary>
        void SpawnRaiders(int most)
        {
            if (raidComingCount == 0) return;
            Vector3 eye = view.position;
            Vector3 eyeForward = view.forward;
            Vector3 at = player.position;
            float now = Time.time;
            bool elsewhereDue = now >= nextElsewhere;
            int spawned = 0;
            int i = 0;
            while (i < raidComingCount && spawned < most)
            {
                int k = raidComing[i];
                float waited = now - raidSentAt[k];
                bool waitedLong = waited >= unseenWait;
                if (!spawner.CanComeUp(raidTypes[k]))
                {
                    i++;
                    continue;
                }

                Vector3 where = raidPosts[k];
                // Only moving, non-leader, non-heavy raiders may enter at a village gate; everyone
                // else comes up from their own raid post.
                bool atVillage = !raidLeaders[k] && raidTypes[k].moveSpeed > 0f && raidTypes[k] != data.raidHeavy && VillageRaider(eye, eyeForward, at, waitedLong, out where);
                if (!atVillage) where = raidPosts[k];

                // A raider whose post is seen waits, unless it has waited long, an other-place
                // search is due and the search finds an unseen place.
                if (!atVillage && !SpawnSight.Unseen(where, eye, eyeForward, at, hiddenDepth, data.unseenSpawnDistance, viewAngle, waitedLong)
                    && (!SpawnSight.Stuck(waited, unseenWait) || !elsewhereDue || !FindElsewhere(raidPosts[k], raidTypes[k].moveSpeed, eye, eyeForward, at, out where)))
                {
                    i++;
                    continue;
                }

                SpawnRaider(k, where, atVillage);
                raidComing[i] = raidComing[--raidComingCount];
                spawned++;
            }
            // The search clock advances once per call in which a search was due, whether or not
            // one ran.
            if (elsewhereDue) nextElsewhere = now + elsewhereEvery;
        }

        /// <summary>
        /// Picks one random gate. It succeeds only if that gate is unseen and the village's share
        /// roll passes, and only while the player hunts there, the village is not full and looters
        /// remain.
        /// </summary>
        bool VillageRaider(Vector3 eye, Vector3 eyeForward, Vector3 at, bool waitedLong, out Vector3 entry)
        {
            entry = Vector3.zero;
            if (!villageHunt || villageFull || villageEntryCount == 0 || !village.LootersLeft) return false;
            entry = villageEntry[Random.Range(0, villageEntryCount)];
            return SpawnSight.Unseen(entry, eye, eyeForward, at, hiddenDepth, data.unseenSpawnDistance, viewAngle, waitedLong) && village.Shares(Random.value);
        }

        /// <summary>
        /// A man who cannot move must appear at his own post, so it is accepted only when at least
        /// 10 m across the ground from the player (squared, 100). Movers try each SpawnSight
        /// candidate around the player, needing dry navmesh that passes the relaxed unseen test.
        /// </summary>
        bool FindElsewhere(Vector3 post, float moveSpeed, Vector3 eye, Vector3 eyeForward, Vector3 at, out Vector3 where)
        {
            where = post;
            if (moveSpeed <= 0f)
            {
                Vector3 off = where - at;
                off.y = 0f;
                return off.sqrMagnitude >= 100f;
            }
            for (int attempt = 0; attempt < SpawnSight.Elsewheres; attempt++)
            {
                if (NavMesh.SamplePosition(SpawnSight.Elsewhere(at, eyeForward, attempt, elsewhereDistance + Random.value * elsewhereSpread), out NavMeshHit hit, elsewhereSearch, NavMesh.AllAreas)
                    && hit.position.y >= data.waterLevel
                    && SpawnSight.Unseen(hit.position, eye, eyeForward, at, hiddenDepth, data.unseenSpawnDistance, viewAngle, true))
                {
                    where = hit.position;
                    return true;
                }
            }
            return false;
        }

        void SpawnRaider(int i, Vector3 where, bool atVillage)
        {
            // The spawn point is snapped to the navmesh when possible, and the man faces the
            // player across the ground plane.
            Vector3 at = NavMesh.SamplePosition(where, out NavMeshHit hit, GroundSearch, NavMesh.AllAreas) ? hit.position : where;
            Vector3 toPlayer = player.position - at;
            toPlayer.y = 0f;
            Quaternion facing = toPlayer.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toPlayer) : Quaternion.identity;
            int company = raidCompanies[i];
            Enemy man = spawner.Spawn(raidTypes[i], at, facing, onEnemyDied);
            man.DamageFactor = army.DamageFactor(company);
            // Raiders from a point whose leaders are all gone come up already broken.
            if (pointMorale.Broken(PointOf(company))) Break(man);

            // A thrower must be a plain moving man with no projectile of his own, not heavy and
            // not at the village. raiders.Carries is asked last and only when all else holds.
            bool thrower = raiders != null && !atVillage && !raidLeaders[i] && man.Data.moveSpeed > 0f && man.Data.projectilePrefab == null && man.Data != data.raidHeavy && raiders.Carries();
            if (man.Data.moveSpeed > 0f)
            {
                if (atVillage)
                {
                    village.Looted();
                    man.Unit.Village = true;
                    man.Demoralize(villageData.looterHealth, villageData.looterStrike, villageData.looterMiss);
                }
                // Village looters hold a village spot until the player hunts there. Otherwise
                // village men, throwers, leaders and heavies go for the player; anyone else tries
                // a brawl first, and SendToBrawl is only called for them.
                if (atVillage && !villageHunt)
                    man.HoldPost(VillageGoal(), data.rankGap);
                else if (atVillage || thrower || raidLeaders[i] || man.Data == data.raidHeavy || !SendToBrawl(man))
                    man.GoForPlayer();
            }

            vikings.Add(man);
            companyOf.Add(company);
            if (thrower) man.ArmThrow(raiders);
            if (man.Data == data.raidHeavy) HeavyCame?.Invoke(at);
            if (!raidLeaders[i]) return;

            // Raid leaders, like wall leaders, can only be killed by the player and are tracked
            // for their company.
            man.OnlyPlayerCanKill = true;
            man.LeftToPlayer = true;
            leaders.Came(company, man);
            if (raidBoss[i]) leaders.BossCame(company);
            Changed?.Invoke();
        }

        /// <summary>
        /// Returns the cached count, refreshing positions only when elsewhereEvery seconds have
        /// passed since the last copy.
        /// </summary>
        int FrontEnglish()
        {
            if (Time.time - frontAtTime < elsewhereEvery) return frontAtCount;
            frontAtTime = Time.time;
            frontAtCount = Mathf.Min(english.Count, frontAt.Length);
            for (int i = 0; i < frontAtCount; i++) frontAt[i] = english[i].transform.position;
            return frontAtCount;
        }

        /// <summary>
        /// Picks an English soldier in front of the player's view within frontRange and aims near
        /// him. The aim is jittered within meleeRadius and snapped within meleeGround to dry
        /// ground, otherwise it falls back to his own position.
        /// </summary>
        bool BrawlSpot(out Vector3 goal)
        {
            goal = Vector3.zero;
            int count = FrontEnglish();
            Vector3 look = view.forward;
            look.y = 0f;
            int pick = FrontFight.PickEnglish(frontAt, count, player.position, look, data.frontRange, Random.value);
            if (pick < 0) return false;
            Vector2 jitter = Random.insideUnitCircle * data.meleeRadius;
            Vector3 spot = frontAt[pick] + new Vector3(jitter.x, 0f, jitter.y);
            goal = NavMesh.SamplePosition(spot, out NavMeshHit hit, meleeGround, NavMesh.AllAreas) && hit.position.y >= data.waterLevel ? hit.position : frontAt[pick];
            return true;
        }

        /// <summary>
        /// Random 70 to 130 percent of the repick time, so 10 s gives 7 to 13 s and raiders do not
        /// all repick at once.
        /// </summary>
        float RepickIn() => data.raidBrawlRepick * Random.Range(0.7f, 1.3f);

        /// <summary>
        /// Only the raidBrawlShare fraction is sent, and only when a brawl spot can be found.
        /// </summary>
        bool SendToBrawl(Enemy enemy)
        {
            if (data.raidBrawlShare <= 0f || Random.value >= data.raidBrawlShare || !BrawlSpot(out Vector3 goal)) return false;
            enemy.HoldPost(goal, data.rankGap);
            enemy.BrawlRepickAt = Time.time + RepickIn();
            return true;
        }

        /// <summary>
        /// Throttled by frontEvery. A raider whose repick time has come gets a new spot, unless he
        /// has left his post or is fighting. When no spot is found he drops brawling and goes for
        /// the player.
        /// </summary>
        void StepFront()
        {
            if (Time.time < frontNextStep) return;
            frontNextStep = Time.time + data.frontEvery;

            int repicks = 0;
            Vector3 at = player.position;
            Vector3 nearest = Vector3.zero;
            float nearestSqr = float.MaxValue;
            for (int i = 0; i < vikings.Count; i++)
            {
                Enemy man = vikings[i];
                if (man.Health.IsDead) continue;

                if (man.BrawlRepickAt > 0f && Time.time >= man.BrawlRepickAt && repicks < repicksPerStep)
                {
                    if (!man.HoldsPost)
                    {
                        man.BrawlRepickAt = 0f;
                    }
                    else if (man.Fighting)
                    {
                        man.BrawlRepickAt = Time.time + RepickIn();
                    }
                    else if (BrawlSpot(out Vector3 spot))
                    {
                        repicks++;
                        man.MovePost(spot);
                        man.BrawlRepickAt = Time.time + RepickIn();
                    }
                    else
                    {
                        man.BrawlRepickAt = 0f;
                        man.GoForPlayer();
                    }
                }

                // Tracks the offset from the player to the nearest moving, non-village Viking; it
                // stays zero if none is found.
                if (man.Data.moveSpeed <= 0f || VillageMan(man)) continue;
                Vector3 off = man.transform.position - at;
                off.y = 0f;
                if (off.sqrMagnitude < nearestSqr)
                {
                    nearestSqr = off.sqrMagnitude;
                    nearest = off;
                }
            }

            // English drift forward only after the brawl has started and never during relief.
            if (!scattered || data.frontShare <= 0f || english.Count == 0 || ReliefActive) return;

            // Visits at most frontPerStep English per step, resuming where the last step left off.
            // Each man drifts only when his own roll is under frontShare and the new spot lies far
            // enough from his melee spot.
            int count = Mathf.Min(data.frontPerStep, english.Count);
            for (int i = 0; i < count; i++)
            {
                if (frontCursor >= english.Count) frontCursor = 0;
                Ally man = english[frontCursor++];
                if (man.DriftRoll >= data.frontShare || !man.CanDrift) continue;
                Vector3 ahead = FrontFight.AheadOf(at, nearest, -forward, Mathf.Lerp(data.frontAheadMin, data.frontAheadMax, Random.value));
                if (!FrontFight.Drifts(man.MeleeSpot, ahead, data.frontKeep)) continue;
                if ((ahead - man.transform.position).sqrMagnitude > frontReach * frontReach) continue;
                Vector2 jitter = Random.insideUnitCircle * data.meleeRadius;
                if (NavMesh.SamplePosition(ahead + new Vector3(jitter.x, 0f, jitter.y), out NavMeshHit hit, meleeSearch, NavMesh.AllAreas) && hit.position.y >= data.waterLevel)
                    man.Drift(hit.position);
            }
        }

        // ---- the player ---------------------------------------------------------

        void HandlePlayerHealth(Health health)
        {
            // Only drops in health count as damage; a heal just moves the baseline. An axe hit in
            // the same frame as the hill throwers' hit is logged separately and does not refresh
            // lastPlayerHurt, so axes alone do not count against camping.
            float hp = health.Current;
            if (hp < lastPlayerHp)
            {
                PlayerDamage += lastPlayerHp - hp;
                if (hillThrowers != null && hillThrowers.HitFrame == Time.frameCount)
                    PlayerDamageByAxes += lastPlayerHp - hp;
                else
                    lastPlayerHurt = Time.time;
            }
            lastPlayerHp = hp;
        }

        void HandlePlayerStruck(Vector3 from)
        {
            PlayerStruck?.Invoke(from);
        }

        void HandleThrowPassed(Vector3 at)
        {
            if (playerCamera != null) playerCamera.AddShake(raiders.Data.nearMissShake);
            ThrowPassed?.Invoke(at);
        }

        void HandleVolleyWarned(Vector3 at)
        {
            VolleyWarnedAt = Time.time;
            VolleyWarned?.Invoke(at);
        }

        void FollowFlankBanner()
        {
            // The flank banner trails its leader only after the march has left, and stops once the
            // unit routs.
            if (!flankFollow || vikingUnits[flank.Unit].Routed) return;
            GameObject banner = Banner(flank.Unit);
            Enemy leader = leaders[flank.Unit];
            if (banner == null || !banner.activeSelf || leader == null) return;
            Transform at = leader.transform;
            banner.transform.SetPositionAndRotation(at.position - at.forward * bannerBehind, at.rotation);
        }

        void FollowEnglishBanners()
        {
            for (int i = 0; i < englishBanners.Length && i < englishUnits.Count; i++)
            {
                GameObject banner = englishBanners[i];
                if (banner == null) continue;
                Ally leader = englishUnits.Leader(i);
                // A unit without a leader hides its banner; one with a leader shows it
                // bannerBehind metres behind him.
                if (leader == null)
                {
                    if (banner.activeSelf) banner.SetActive(false);
                    continue;
                }
                Transform at = leader.transform;
                banner.transform.SetPositionAndRotation(at.position - at.forward * bannerBehind, at.rotation);
                if (!banner.activeSelf) banner.SetActive(true);
            }
        }

        /// <summary>
        /// Unhooks the handlers added in Start.
        /// </summary>
        void OnDestroy()
        {
            if (grenades != null) grenades.Exploded -= onBlast;
            if (playerHealth != null) playerHealth.Changed -= onPlayerHealth;
            if (hillThrowers != null) hillThrowers.Warned -= HandleVolleyWarned;
            if (raiders != null)
            {
                raiders.PlayerHit -= HandlePlayerStruck;
                raiders.NearMissed -= HandleThrowPassed;
            }
        }

        void RaiseChanged()
        {
            Changed?.Invoke();
        }

        // ---- morale -------------------------------------------------------------

        void ThinkUnits(float dt)
        {
            // A side counts as winning when its loss share plus winMargin is still below the
            // other's. Viking loss 0.2, English loss 0.35 and margin 0.1 give 0.3 < 0.35, so the
            // Vikings win and the English do not.
            float vikingLoss = LossShare(vikingUnits, vikingUnits.Length);
            float englishLoss = EnglishLossShare();
            bool vikingsWinning = vikingLoss + morale.winMargin < englishLoss;
            bool englishWinning = englishLoss + morale.winMargin < vikingLoss;

            for (int i = 0; i < vikingUnits.Length; i++)
            {
                if (vikingUnits[i].TryRally(dt, morale)) Rallied(true, i);
                // Mend returning true means the unit has just routed: count it, send its banner
                // back and shock the units on either side.
                if (vikingUnits[i].Mend(dt, morale, vikingsWinning))
                {
                    RoutsTotal++;
                    MoveBanner(i, true);
                    if (i > 0) vikingUnits[i - 1].Shock(morale.neighbourRout);
                    if (i + 1 < vikingUnits.Length) vikingUnits[i + 1].Shock(morale.neighbourRout);
                }
            }
            for (int i = 0; i < englishUnits.Count; i++)
            {
                if (englishUnits[i].TryRally(dt, morale)) Rallied(false, i);
                if (englishUnits[i].Mend(dt, morale, englishWinning))
                {
                    RoutsTotal++;
                    if (i > 0) englishUnits[i - 1].Shock(morale.neighbourRout);
                    if (i + 1 < englishUnits.Count) englishUnits[i + 1].Shock(morale.neighbourRout);
                }
            }

            if (relief != null)
            {
                StepRelief(dt);
                StepGround(dt);
            }

            // Each general thinks on its own clock. The Viking general may plan a flank only while
            // its flank is not yet spent.
            if (vikingGeneral != null && vikingGeneral.Tick(dt))
            {
                vikingGeneral.Think(vikingUnits, englishUnits.Units, englishWinning);
                if (!flank.Spent) ConsiderFlank();
            }
            if (englishGeneral != null && englishGeneral.Tick(dt))
                englishGeneral.Think(englishUnits.Units, vikingUnits, vikingsWinning);

            for (int i = 0; i < vikingUnits.Length; i++)
            {
                vikingUnits[i].Decide(morale, vikingsWinning, englishWinning);
                float metres = vikingUnits[i].Tick(dt, morale);
                // A Viking unit's tick returns how far its posts move along forward. English units
                // move through slot depth instead.
                if (metres != 0f) MoveVikingUnit(i, metres);
            }
            for (int i = 0; i < englishUnits.Count; i++)
            {
                englishUnits[i].Decide(morale, englishWinning, vikingsWinning);
                englishUnits[i].Tick(dt, morale);
            }

            StepFlank(dt);

            // Disorder shakes last two think intervals, so they overlap the next think.
            float shakeFor = 2f * morale.thinkEvery;
            float now = Time.time;
            for (int i = 0; i < vikings.Count; i++)
            {
                // Raid companies have no unit and are left out of unit effects.
                if (companyOf[i] >= vikingUnits.Length) continue;
                BattleUnit unit = vikingUnits[companyOf[i]];
                if (unit.InDisorder) vikings[i].Shake(morale, shakeFor);
                if (unit.Routed)
                {
                    // Men of a routed unit that is withdrawing start a withdrawal; others rout
                    // back routBack metres behind their posts. Men of a unit that is not routed
                    // fall back only under a Retreat order.
                    if (unit.Withdrawing)
                        BeginWithdrawal(i, now, false);
                    else if (!vikings[i].Routing)
                        vikings[i].Rout(AdvancedPost(vikings[i].Post, -forward * morale.routBack, data.waterLevel), morale.routSpeed);
                }
                else
                {
                    vikings[i].FallBack(unit.Order == UnitOrder.Retreat);
                }
            }
            for (int i = 0; i < english.Count; i++)
            {
                BattleUnit unit = englishUnits[englishUnits.UnitOf(english[i].SlotLateral)];
                if (unit.InDisorder) english[i].Shake(morale, shakeFor);
                if (unit.Routed)
                    english[i].Rout(morale.routBack, morale.routSpeed);
                else
                    english[i].FallBack(unit.Order == UnitOrder.Retreat);
            }
        }

        /// <summary>
        /// The presser's centre and radius are refreshed every think while relief is active, before
        /// any step is raised.
        /// </summary>
        void StepRelief(float dt)
        {
            ReliefObjective.Step step = relief.Tick(dt, englishUnits.Units, englishUnits.Count, vikingUnits, vikingUnits.Length);
            if (relief.Active) FindPresser();
            RaiseRelief(step);
        }

        /// <summary>
        /// With standing Vikings a due fallback only makes every non-village man leave his post,
        /// and only once. Otherwise the fallback unit breaks, and on later thinks another may
        /// break. Ground is taken only when Vikings do not stand.
        /// </summary>
        void StepGround(float dt)
        {
            if (groundTaking) return;
            bool stand = morale.vikingsStand;
            if (stand && !GaveUpByFallback && ground.Fallback(Time.time - clashAt, vikingUnits, vikingUnits.Length, data.points[point].boss) >= 0)
            {
                GaveUpByFallback = true;
                for (int i = 0; i < vikings.Count; i++)
                    if (!VillageMan(vikings[i])) vikings[i].LeavePost();
            }

            int fallback = stand ? -1 : ground.Fallback(Time.time - clashAt, vikingUnits, vikingUnits.Length, data.points[point].boss);
            if (fallback >= 0)
            {
                vikingUnits[fallback].Break(true);
                GaveUpByFallback = true;
            }

            PastShare = EnglishPast();
            FightShare = GroundWatch.FightingShare(vikingUnits, vikingUnits.Length);
            if (ground.Tick(dt, PastShare, FightShare) && !stand) TakeGround();
        }

        /// <summary>
        /// Share of English at or behind takeAlong metres back from the anchor along forward. With
        /// takeAlong 5, 8 of 20 men at -5 or less give 0.4.
        /// </summary>
        float EnglishPast()
        {
            if (english.Count == 0) return 0f;
            float past = -data.relief.takeAlong;
            int count = 0;
            for (int i = 0; i < english.Count; i++)
            {
                Vector3 off = english[i].transform.position - anchorAt;
                if (off.x * forward.x + off.z * forward.z <= past) count++;
            }
            return (float)count / english.Count;
        }

        /// <summary>
        /// Stops pending defenders coming up and withdraws every spawned Viking, static or not.
        /// StepWithdrawals finishes the point once the field is empty.
        /// </summary>
        void TakeGround()
        {
            groundTaking = true;
            GroundTakenAt = Time.time;
            LeftAtGround = army.Left;
            pendingCount = 0;
            float now = Time.time;
            for (int i = 0; i < vikings.Count; i++) BeginWithdrawal(i, now, true);
        }

        void RaiseRelief(ReliefObjective.Step step)
        {
            switch (step)
            {
                case ReliefObjective.Step.Marked:
                    ReliefMarkedAt = Time.time;
                    ReliefMarked?.Invoke(ReliefAt);
                    break;
                case ReliefObjective.Step.Helped:
                    ReliefHelpedAt = Time.time;
                    HelpArrives();
                    ReliefHelped?.Invoke(UnitAt(false, relief.Target));
                    News?.Invoke(WarNews.Kind.Relieved, 0);
                    ReliefEnded?.Invoke();
                    break;
                case ReliefObjective.Step.Missed:
                    ReliefMissedAt = Time.time;
                    ReliefMissed?.Invoke(ReliefAt);
                    ReliefEnded?.Invoke();
                    break;
            }
        }

        /// <summary>
        /// Units within surgeReach of the target are relieved, surged forward and ordered to
        /// advance; target 2 with reach 1 covers units 1 to 3, clamped to the line. Their men
        /// hurry.
        /// </summary>
        void HelpArrives()
        {
            ReliefData help = data.relief;
            int target = relief.Target;
            for (int u = Mathf.Max(0, target - help.surgeReach); u <= Mathf.Min(englishUnits.Count - 1, target + help.surgeReach); u++)
            {
                if (englishUnits[u].Strength <= 0) continue;
                englishUnits[u].Relieve(morale);
                englishUnits[u].Surge(help.surgeMetres, morale);
                englishUnits[u].Command(UnitOrder.Advance, help.pushSeconds);
            }
            for (int i = 0; i < english.Count; i++)
                if (Mathf.Abs(englishUnits.UnitOf(english[i].SlotLateral) - target) <= help.surgeReach)
                    english[i].Hurry(help.hurrySeconds, true);

            int presser = relief.Presser;
            // Mend with a zero step applies the break at once; if it routs, the presser's men rout
            // back now, not on the next think.
            vikingUnits[presser].Break(help.presserStaysBroken);
            if (vikingUnits[presser].Mend(0f, morale, false))
            {
                RoutsTotal++;
                MoveBanner(presser, true);
                for (int i = 0; i < vikings.Count; i++)
                    if (companyOf[i] == presser && !vikings[i].Routing)
                        vikings[i].Rout(AdvancedPost(vikings[i].Post, -forward * morale.routBack, data.waterLevel), morale.routSpeed);
            }
            // A negative surge pulls the presser back, and its neighbours take the shock.
            float metres = vikingUnits[presser].Surge(-help.presserFallback, morale);
            if (metres != 0f) MoveVikingUnit(presser, metres);
            if (presser > 0) vikingUnits[presser - 1].Shock(help.neighbourShock);
            if (presser + 1 < vikingUnits.Length) vikingUnits[presser + 1].Shock(help.neighbourShock);
        }

        /// <summary>
        /// Centre of the presser's men and the ground distance to the farthest one; nothing is
        /// updated when it has no men.
        /// </summary>
        void FindPresser()
        {
            int presser = relief.Presser;
            Vector3 sum = Vector3.zero;
            int count = 0;
            for (int i = 0; i < vikings.Count; i++)
            {
                if (companyOf[i] != presser) continue;
                sum += vikings[i].transform.position;
                count++;
            }
            if (count == 0) return;

            Vector3 centre = sum / count;
            float farthest = 0f;
            for (int i = 0; i < vikings.Count; i++)
            {
                if (companyOf[i] != presser) continue;
                Vector3 off = vikings[i].transform.position - centre;
                off.y = 0f;
                farthest = Mathf.Max(farthest, off.sqrMagnitude);
            }
            ReliefAt = centre;
            ReliefRadius = Mathf.Sqrt(farthest);
        }

        /// <summary>
        /// ReliefEnded is raised only if relief was running before the reset.
        /// </summary>
        void ResetRelief()
        {
            if (relief == null) return;
            bool wasActive = relief.Active;
            relief.Reset();
            ReliefMarkedAt = ReliefHelpedAt = ReliefMissedAt = -1f;
            if (wasActive) ReliefEnded?.Invoke();
        }

        void Rallied(bool viking, int index)
        {
            RalliesTotal++;
            if (viking) MoveBanner(index, false);
            UnitRallied?.Invoke(UnitAt(viking, index));
        }

        /// <summary>
        /// Position of a unit: its leader, else its first man found, else the wall anchor.
        /// </summary>
        Vector3 UnitAt(bool viking, int index)
        {
            if (viking)
            {
                if (leaders[index] != null) return leaders[index].transform.position;
                for (int i = 0; i < vikings.Count; i++)
                    if (companyOf[i] == index) return vikings[i].transform.position;
            }
            else
            {
                Ally leader = englishUnits.Leader(index);
                if (leader != null) return leader.transform.position;
                for (int i = 0; i < english.Count; i++)
                    if (englishUnits.UnitOf(english[i].SlotLateral) == index) return english[i].transform.position;
            }
            return anchorAt;
        }

        // ---- the flank ----------------------------------------------------------

        void ConsiderFlank()
        {
            GeneralData general = vikingGeneral.Data;
            // The player counts as away when outside campDistance of the wall-and-line box;
            // camping is judged from time since the last hurt.
            bool away = !NearBattle(player.position, anchorAt, forward, halfWidth, wallBack, wallFront + data.holdGap + data.englishDepth, general.campDistance);
            bool camping = vikingGeneral.Camping(Time.time - lastPlayerHurt, away);
            if (vikingGeneral.WantsFlank(Time.time - clashAt, camping)) PlanFlank(general, camping);
        }

        void PlanFlank(GeneralData general, bool hitPlayer)
        {
            // right is forward turned a quarter turn clockwise seen from above: forward (0,0,1)
            // gives (1,0,0).
            Vector3 right = new Vector3(forward.z, 0f, -forward.x);
            // Against the player the flank goes round the side the player stands on; otherwise
            // round the weaker English end.
            float side = hitPlayer
                ? (Vector3.Dot(player.position - anchorAt, right) >= 0f ? 1f : -1f)
                : WeakerEnglishSide(right);
            float along = lineAlong + 0.5f * data.englishDepth;

            // Tries the chosen side, then the other. Each try needs dry navmesh at the turn point,
            // a fit unit, a complete path from that unit to the turn, and, against the player, a
            // complete path onward to him. If no unit fits at all, it gives up without trying the
            // other side.
            for (int tries = 0; tries < 2; tries++, side = -side)
            {
                if (!NavMesh.SamplePosition(anchorAt + right * (side * (halfWidth + general.sideMargin)) + forward * along, out NavMeshHit turn, flankSearch, NavMesh.AllAreas)
                    || turn.position.y < data.waterLevel)
                    continue;
                int company = NearestFit(turn.position);
                if (company < 0) break;
                if (!NavMesh.SamplePosition(unitCentre[company], out NavMeshHit from, flankSearch, NavMesh.AllAreas) || !WalkableBetween(from.position, turn.position))
                    continue;
                if (hitPlayer && (!NavMesh.SamplePosition(player.position, out NavMeshHit target, flankSearch, NavMesh.AllAreas) || !WalkableBetween(turn.position, target.position)))
                    continue;
                BeginFlank(company, hitPlayer, turn.position);
                return;
            }

            // GiveUp is called when neither side works.
            flank.GiveUp();
            if (Debug.isDebugBuild)
                Debug.LogWarning("PointBattle: the Vikings general found no walkable route round the side, or no steady unit to send: no flank this war.", this);
        }

        bool WalkableBetween(Vector3 from, Vector3 to)
        {
            return NavMesh.CalculatePath(from, to, NavMesh.AllAreas, flankPath) && flankPath.status == NavMeshPathStatus.PathComplete;
        }

        /// <summary>
        /// Compares strength times morale of the two end units, with ties going to unit 0. The
        /// side's sign is the sum of that unit's men's offsets across the line.
        /// </summary>
        float WeakerEnglishSide(Vector3 right)
        {
            int last = englishUnits.Count - 1;
            int weaker = englishUnits[0].Strength * englishUnits[0].Morale <= englishUnits[last].Strength * englishUnits[last].Morale ? 0 : last;
            float across = 0f;
            for (int i = 0; i < english.Count; i++)
                if (englishUnits.UnitOf(english[i].SlotLateral) == weaker)
                    across += Vector3.Dot(english[i].transform.position - anchorAt, right);
            return across >= 0f ? 1f : -1f;
        }

        /// <summary>
        /// Recomputes the centre of each own unit from its spawned men, then returns the nearest
        /// unit the general deems fit, or -1.
        /// </summary>
        int NearestFit(Vector3 to)
        {
            Array.Clear(unitCentre, 0, unitCentre.Length);
            Array.Clear(unitMen, 0, unitMen.Length);
            for (int i = 0; i < vikings.Count; i++)
            {
                if (companyOf[i] >= unitMen.Length) continue;
                unitCentre[companyOf[i]] += vikings[i].transform.position;
                unitMen[companyOf[i]]++;
            }

            int best = -1;
            float bestSqr = float.PositiveInfinity;
            for (int i = 0; i < vikingUnits.Length; i++)
            {
                if (unitMen[i] == 0) continue;
                unitCentre[i] /= unitMen[i];
                if (!vikingGeneral.Fit(vikingUnits[i])) continue;
                float sqr = (unitCentre[i] - to).sqrMagnitude;
                if (sqr < bestSqr)
                {
                    bestSqr = sqr;
                    best = i;
                }
            }
            return best;
        }

        void BeginFlank(int company, bool hitPlayer, Vector3 turn)
        {
            flank.Begin(company, hitPlayer, turn);
            vikingUnits[company].Command(UnitOrder.Flank, flankHolds);
            FlankHornAt = Time.time;
            FlankLeftAt = FlankStruckAt = -1f;
            flankFresh = true;

            // The flank unit's banner turns toward the turn point as a warning before the march.
            GameObject banner = Banner(company);
            if (banner != null && banner.activeSelf)
            {
                Vector3 toTurn = turn - banner.transform.position;
                toTurn.y = 0f;
                if (toTurn.sqrMagnitude > 0.01f) banner.transform.rotation = Quaternion.LookRotation(toTurn);
            }
            FlankWarned?.Invoke(UnitAt(true, company));
        }

        void StepFlank(float dt)
        {
            // The think that began the flank is skipped. A flank whose unit has died or lost its
            // Flank order is ended.
            if (flank.Current == FlankPlan.Phase.None) return;
            if (flankFresh)
            {
                flankFresh = false;
                return;
            }

            int company = flank.Unit;
            BattleUnit unit = vikingUnits[company];
            if (unit.Strength <= 0 || unit.Order != UnitOrder.Flank)
            {
                EndFlank();
                return;
            }

            bool arrived = flank.Current == FlankPlan.Phase.March && Arrived(company);
            switch (flank.Tick(dt, arrived))
            {
                case FlankPlan.Step.Shout:
                    FlankShouted?.Invoke(UnitAt(true, company));
                    break;
                case FlankPlan.Step.Depart:
                    MarchFlank(company);
                    break;
                case FlankPlan.Step.Strike:
                    StrikeFlank(company);
                    break;
            }
        }

        /// <summary>
        /// Moves every moving man by the gap between the unit's centre and the waypoint, keeping
        /// its shape. A post that cannot be snapped to dry ground falls back to the waypoint
        /// itself.
        /// </summary>
        void MarchFlank(int company)
        {
            Vector3 sum = Vector3.zero;
            int count = 0;
            for (int i = 0; i < vikings.Count; i++)
            {
                if (companyOf[i] != company) continue;
                sum += vikings[i].transform.position;
                count++;
            }
            if (count == 0) return;

            Vector3 shift = flank.Waypoint - sum / count;
            for (int i = 0; i < vikings.Count; i++)
            {
                if (companyOf[i] != company || vikings[i].Data.moveSpeed <= 0f) continue;
                Vector3 goal = vikings[i].Post + shift;
                vikings[i].MovePost(NavMesh.SamplePosition(goal, out NavMeshHit hit, flankSearch, NavMesh.AllAreas) && hit.position.y >= data.waterLevel ? hit.position : flank.Waypoint);
            }
            FlankLeftAt = Time.time;
            flankFollow = true;
        }

        /// <summary>
        /// Arrived once enough men are within arriveWithin of the waypoint: strength 10 with
        /// arriveShare 0.6 needs 6.
        /// </summary>
        bool Arrived(int company)
        {
            GeneralData general = vikingGeneral.Data;
            float withinSqr = general.arriveWithin * general.arriveWithin;
            int there = 0;
            for (int i = 0; i < vikings.Count; i++)
            {
                if (companyOf[i] != company) continue;
                Vector3 off = vikings[i].transform.position - flank.Waypoint;
                off.y = 0f;
                if (off.sqrMagnitude <= withinSqr) there++;
            }
            return there >= Mathf.CeilToInt(vikingUnits[company].Strength * general.arriveShare);
        }

        /// <summary>
        /// Against the player every man goes for him. Otherwise moving men press pressIn metres
        /// inward, toward the middle of the line from whichever side the waypoint lies on.
        /// </summary>
        void StrikeFlank(int company)
        {
            Vector3 right = new Vector3(forward.z, 0f, -forward.x);
            Vector3 press = (Vector3.Dot(flank.Waypoint - anchorAt, right) >= 0f ? -right : right) * vikingGeneral.Data.pressIn;
            for (int i = 0; i < vikings.Count; i++)
            {
                if (companyOf[i] != company) continue;
                if (flank.HitPlayer)
                    vikings[i].GoForPlayer();
                else if (vikings[i].Data.moveSpeed > 0f)
                    vikings[i].MovePost(NavMesh.SamplePosition(vikings[i].Post + press, out NavMeshHit hit, flankSearch, NavMesh.AllAreas) && hit.position.y >= data.waterLevel ? hit.position : vikings[i].Post);
            }
            vikingUnits[company].ClearCommand();
            flank.End();
            FlankStruckAt = Time.time;
        }

        /// <summary>
        /// Mid-march the men leave their posts; otherwise the banner turns back to face forward.
        /// </summary>
        void EndFlank()
        {
            int company = flank.Unit;
            if (flank.Current == FlankPlan.Phase.March)
            {
                for (int i = 0; i < vikings.Count; i++)
                    if (companyOf[i] == company) vikings[i].LeavePost();
            }
            else
            {
                GameObject banner = Banner(company);
                if (banner != null && banner.activeSelf) banner.transform.rotation = Quaternion.LookRotation(forward);
            }
            vikingUnits[company].ClearCommand();
            flank.End();
        }

        /// <summary>
        /// Back puts the banner behind the leader's rout point; otherwise behind his post.
        /// </summary>
        void MoveBanner(int company, bool back)
        {
            GameObject banner = Banner(company);
            Enemy leader = leaders[company];
            if (banner == null || !banner.activeSelf || leader == null) return;
            Vector3 at = back ? AdvancedPost(leader.Post, -forward * morale.routBack, data.waterLevel) : leader.Post;
            banner.transform.position = at - forward * bannerBehind;
        }

        /// <summary>
        /// Blasts do nothing before the charge is due, after clearing, or without morale. Reach is
        /// radius times blastReach: radius 4 with reach 1.5 covers men within 6 m. Each man caught
        /// is shaken, and each unit with any man caught is shocked once.
        /// </summary>
        void HandleBlast(Vector3 at, float radius)
        {
            if (morale == null || army.Current == PointArmy.State.Opening || army.Current == PointArmy.State.Cleared) return;
            float reachSqr = radius * morale.blastReach;
            reachSqr *= reachSqr;
            Array.Clear(vikingBlasted, 0, vikingBlasted.Length);
            Array.Clear(englishBlasted, 0, englishBlasted.Length);

            int men = 0;
            for (int i = 0; i < vikings.Count; i++)
            {
                if ((vikings[i].transform.position - at).sqrMagnitude > reachSqr) continue;
                vikings[i].Shake(morale, morale.disorderSeconds);
                if (companyOf[i] < vikingBlasted.Length) vikingBlasted[companyOf[i]] = true;
                men++;
            }
            for (int i = 0; i < english.Count; i++)
            {
                if ((english[i].transform.position - at).sqrMagnitude > reachSqr) continue;
                english[i].Shake(morale, morale.disorderSeconds);
                englishBlasted[englishUnits.UnitOf(english[i].SlotLateral)] = true;
                men++;
            }

            int units = 0;
            for (int i = 0; i < vikingUnits.Length; i++)
            {
                if (!vikingBlasted[i]) continue;
                relief?.Blasted(i, vikingUnits[i]);
                vikingUnits[i].Shock(morale.blast);
                units++;
            }
            for (int i = 0; i < englishUnits.Count; i++)
            {
                if (!englishBlasted[i]) continue;
                englishUnits[i].Shock(morale.blast);
                units++;
            }
            BlastMen = men;
            BlastUnits = units;
        }

        /// <summary>
        /// Clears unit timing, fall-back and rout states, returns routed banners, and ends any
        /// running flank and relief.
        /// </summary>
        void StandDown()
        {
            unitsThinking = false;
            unitClock = 0f;
            for (int i = 0; i < vikings.Count; i++) vikings[i].FallBack(false);
            for (int i = 0; i < english.Count; i++) english[i].FallBack(false);
            for (int i = 0; i < vikingUnits.Length; i++)
                if (vikingUnits[i].ClearRout()) MoveBanner(i, false);
            for (int i = 0; i < englishUnits.Count; i++) englishUnits[i].ClearRout();
            if (flank.Current != FlankPlan.Phase.None) EndFlank();
            if (relief != null && relief.Active)
            {
                relief.Reset();
                ReliefEnded?.Invoke();
            }
        }

        /// <summary>
        /// Share of men lost over the units; 30 standing of 40 gives 0.25, and no men at all gives
        /// 0.
        /// </summary>
        static float LossShare(BattleUnit[] units, int count)
        {
            int total = 0;
            int standing = 0;
            for (int i = 0; i < count; i++)
            {
                total += units[i].Total;
                standing += units[i].Strength;
            }
            return total <= 0 ? 0f : 1f - (float)standing / total;
        }

        float EnglishLossShare()
        {
            int total = 0;
            int standing = 0;
            for (int i = 0; i < englishUnits.Count; i++)
            {
                total += englishUnits[i].Total;
                standing += englishUnits[i].Strength;
            }
            return total <= 0 ? 0f : 1f - (float)standing / total;
        }

        /// <summary>
        /// Shakes men of one side within the morale scatter radius of a point.
        /// </summary>
        void ShakeAround(Vector3 at, bool viking)
        {
            float reachSqr = morale.scatterRadius * morale.scatterRadius;
            if (viking)
            {
                for (int i = 0; i < vikings.Count; i++)
                    if ((vikings[i].transform.position - at).sqrMagnitude <= reachSqr)
                        vikings[i].Shake(morale, morale.disorderSeconds);
                return;
            }
            for (int i = 0; i < english.Count; i++)
                if ((english[i].transform.position - at).sqrMagnitude <= reachSqr)
                    english[i].Shake(morale, morale.disorderSeconds);
        }

        /// <summary>
        /// Does nothing once the brawl has started. Otherwise spawned and pending posts of the
        /// company move along forward, and its banner follows the leader unless the unit is routed.
        /// </summary>
        void MoveVikingUnit(int company, float metres)
        {
            if (scattered) return;
            Vector3 shift = forward * metres;
            for (int i = 0; i < vikings.Count; i++)
                if (companyOf[i] == company && vikings[i].Data.moveSpeed > 0f)
                    vikings[i].MovePost(AdvancedPost(vikings[i].Post, shift, data.waterLevel));
            for (int i = 0; i < pendingCount; i++)
            {
                int k = pending[i];
                if (companies[k] != company || types[k].moveSpeed <= 0f) continue;
                Vector3 post = NavMesh.SamplePosition(posts[k], out NavMeshHit hit, GroundSearch, NavMesh.AllAreas) ? hit.position : posts[k];
                posts[k] = AdvancedPost(post, shift, data.waterLevel);
            }
            GameObject banner = Banner(company);
            if (banner != null && banner.activeSelf && !vikingUnits[company].Routed && leaders[company] != null && leaders[company].Data.moveSpeed > 0f)
                banner.transform.position = leaders[company].Post - forward * bannerBehind;
        }

        // ---- the charge ---------------------------------------------------------

        bool EnglishFormed()
        {
            // The English are formed when the army finds enough men within englishDepth of the
            // line.
            return englishArmy.ReadyToCharge(line.CountInLine(data.englishDepth));
        }

        /// <summary>
        /// Ground-plane distance from a position to the box from back to front along forward and
        /// half-width across, tested against within. An offset 20 along with front 12 and 3 across
        /// with half-width 5 is 8 m out.
        /// </summary>
        public static bool NearBattle(Vector3 position, Vector3 anchor, Vector3 forward, float halfWidth, float back, float front, float within)
        {
            Vector3 off = position - anchor;
            float along = off.x * forward.x + off.z * forward.z;
            float across = off.x * forward.z - off.z * forward.x;
            float outAlong = Mathf.Max(0f, Mathf.Max(back - along, along - front));
            float outAcross = Mathf.Max(0f, Mathf.Abs(across) - halfWidth);
            return outAlong * outAlong + outAcross * outAcross <= within * within;
        }

        /// <summary>
        /// True if any spawned Viking is below full health, whatever hurt him.
        /// </summary>
        bool PlayerHurtOne()
        {
            for (int i = 0; i < vikings.Count; i++)
                if (vikings[i].Health.Current < vikings[i].Health.Max) return true;
            return false;
        }

        void Charge()
        {
            if (army.Charge()) StartCharge();
        }

        /// <summary>
        /// Pushes moving men and pending posts forward by vikingAdvance, moves banners, and sends
        /// the English on unless the way is blocked. With no English left, every Viking goes for
        /// the player. The village opens if this is its point.
        /// </summary>
        void StartCharge()
        {
            clashAt = Time.time;
            ResetRelief();
            Vector3 advance = forward * data.vikingAdvance;
            for (int i = 0; i < vikings.Count; i++)
                if (vikings[i].Data.moveSpeed > 0f)
                    vikings[i].MovePost(AdvancedPost(vikings[i].Post, advance, data.waterLevel));
            for (int i = 0; i < pendingCount; i++)
            {
                int k = pending[i];
                if (types[k].moveSpeed <= 0f) continue;
                Vector3 post = NavMesh.SamplePosition(posts[k], out NavMeshHit hit, GroundSearch, NavMesh.AllAreas) ? hit.position : posts[k];
                posts[k] = AdvancedPost(post, advance, data.waterLevel);
            }
            for (int company = 0; company < leaders.Companies; company++)
            {
                GameObject banner = Banner(company);
                if (banner != null && banner.activeSelf && !vikingUnits[company].Routed && leaders[company] != null && leaders[company].Data.moveSpeed > 0f)
                    banner.transform.position = leaders[company].Post - forward * bannerBehind;
            }
            if (!way.Blocked) SendEnglishOn();
            if (englishArmy.Alive == 0)
                for (int i = 0; i < vikings.Count; i++) vikings[i].GoForPlayer();
            hillThrowers?.Begin();
            OpenVillage();
            ChargeStarted?.Invoke();
        }

        void OpenVillage()
        {
            // Spots and entries are stored as ground-plane pairs at groundY. Only those that snap
            // to dry navmesh within villageSearch are kept.
            if (village == null || villageData.point != point) return;

            villageCount = 0;
            for (int i = 0; i < villageData.spots.Length; i++)
            {
                if (NavMesh.SamplePosition(new Vector3(villageData.spots[i].x, villageData.groundY, villageData.spots[i].y), out NavMeshHit hit, villageSearch, NavMesh.AllAreas) && hit.position.y >= data.waterLevel)
                    villageSpot[villageCount++] = hit.position;
            }
            villageEntryCount = 0;
            for (int i = 0; i < villageData.entries.Length; i++)
            {
                if (NavMesh.SamplePosition(new Vector3(villageData.entries[i].x, villageData.groundY, villageData.entries[i].y), out NavMeshHit hit, villageSearch, NavMesh.AllAreas) && hit.position.y >= data.waterLevel)
                    villageEntry[villageEntryCount++] = hit.position;
            }

            village.Reset();
            // The village starts active if the player is within activeRange.
            villageOn = village.Distance(player.position.x, player.position.z) <= villageData.activeRange;
            villageEnglishIn = 0;
            villageNextStep = Time.time;
        }

        void SendEnglishOn()
        {
            // The English front moves to vikingAdvance plus the point's stand-off.
            lineAlong = data.vikingAdvance + data.points[point].standOff;
            line.SetFront(lineAlong);
            for (int i = 0; i < english.Count; i++) english[i].Calm();
        }

        // ---- the brawl ----------------------------------------------------------

        void Scatter()
        {
            Vector3 right = new Vector3(forward.z, 0f, -forward.x);
            // Brawl spots are spread across the front, half the stand-off past the advanced wall.
            // At least two must land on dry ground, or the brawl waits scatterRetry seconds and
            // warns once.
            float along = data.vikingAdvance + 0.5f * data.points[point].standOff;
            int spots = meleeSpot.Length;
            meleeCount = 0;
            for (int i = 0; i < spots; i++)
            {
                if (!NavMesh.SamplePosition(anchorAt + right * MeleePlan.Across(i, spots, halfWidth) + forward * MeleePlan.Along(i, along, data.meleeDepth), out NavMeshHit hit, meleeSearch, NavMesh.AllAreas)
                    || hit.position.y < data.waterLevel)
                    continue;
                meleeSpot[meleeCount] = hit.position;
                meleeAcross[meleeCount] = Vector3.Dot(hit.position - anchorAt, right);
                meleeCount++;
            }

            if (meleeCount < 2)
            {
                meleeCount = 0;
                scatterRetryAt = Time.time + scatterRetry;
                if (Debug.isDebugBuild && !scatterWarned)
                    Debug.LogWarning("PointBattle: no dry ground found for the brawls at " + PointName + ": the lines fight on.", this);
                scatterWarned = true;
                return;
            }

            scattered = true;
            scatterViking = vikings.Count;
            scatterEnglish = english.Count;
        }

        /// <summary>
        /// Spends one budget per frame, Vikings first, English with what is left: with 50 and 30
        /// Vikings reassigned, 20 English follow. Leaders, static men, withdrawers, men off post,
        /// raid companies and the flank unit are skipped and cost nothing.
        /// </summary>
        void StepScatter()
        {
            int budget = scatterPerFrame;
            bool flanking = flank.Current != FlankPlan.Phase.None;

            if (scatterViking > vikings.Count) scatterViking = vikings.Count;
            while (budget > 0 && scatterViking > 0)
            {
                int i = --scatterViking;
                Enemy man = vikings[i];
                int company = companyOf[i];
                if (company >= vikingUnits.Length || man.Data.moveSpeed <= 0f || man.Withdrawing || !man.HoldsPost || leaders[company] == man) continue;
                if (flanking && company == flank.Unit) continue;
                man.MovePost(MeleeGoal(man.transform.position));
                man.Regroup(data.meleeRegroup);
                budget--;
            }

            if (scatterEnglish > english.Count) scatterEnglish = english.Count;
            while (budget > 0 && scatterEnglish > 0)
            {
                SendEnglish(english[--scatterEnglish], data.meleeRegroup);
                budget--;
            }
        }

        /// <summary>
        /// Picks the spot nearest the man's lateral offset, jittered and snapped within
        /// meleeGround; otherwise the spot itself.
        /// </summary>
        Vector3 MeleeGoal(Vector3 from)
        {
            Vector3 right = new Vector3(forward.z, 0f, -forward.x);
            int spot = MeleePlan.Nearest(meleeAcross, meleeCount, Vector3.Dot(from - anchorAt, right));
            Vector2 jitter = Random.insideUnitCircle * data.meleeRadius;
            if (NavMesh.SamplePosition(meleeSpot[spot] + new Vector3(jitter.x, 0f, jitter.y), out NavMeshHit hit, meleeGround, NavMesh.AllAreas) && hit.position.y >= data.waterLevel)
                return hit.position;
            return meleeSpot[spot];
        }

        void SendEnglish(Ally man, float regroup)
        {
            man.GoMelee(MeleeGoal(man.transform.position), regroup, 0f);
        }

        // ---- the village --------------------------------------------------------

        Vector3 VillageGoal()
        {
            // A random kept spot, jittered within spotRadius and snapped if possible.
            Vector3 spot = villageSpot[Random.Range(0, villageCount)];
            Vector2 jitter = Random.insideUnitCircle * villageData.spotRadius;
            return NavMesh.SamplePosition(spot + new Vector3(jitter.x, 0f, jitter.y), out NavMeshHit hit, villageGround, NavMesh.AllAreas) ? hit.position : spot;
        }

        bool VillageFit(Enemy man, int company, bool flanking)
        {
            return man.Data.moveSpeed > 0f && man.HoldsPost && !man.Withdrawing && !man.Routing && leaders[company] != man && (!flanking || company != flank.Unit);
        }

        static bool VillageMan(Enemy man) => man.Unit.Village;

        /// <summary>
        /// Runs every stepEvery. Village men who left their post and are outside huntMargin lose
        /// the flag. The village goes on within activeRange and off only beyond activeRange plus
        /// hysteresis: range 40 with 10 turns on at 40 and off past 50.
        /// </summary>
        void StepVillage()
        {
            if (Time.time < villageNextStep) return;
            villageNextStep = Time.time + villageData.stepEvery;

            int held = 0;
            int inside = 0;
            for (int i = 0; i < vikings.Count; i++)
            {
                Enemy man = vikings[i];
                Vector3 at = man.transform.position;
                if (village.Inside(at.x, at.z, 0f)) inside++;
                if (!VillageMan(man)) continue;
                if (man.HoldsPost || village.Inside(at.x, at.z, villageData.huntMargin))
                    held++;
                else
                    man.Unit.Village = false;
            }

            villageEnglishIn = 0;
            for (int i = 0; i < villageEnglish.Count; i++)
            {
                Vector3 at = villageEnglish[i].transform.position;
                if (village.Inside(at.x, at.z, 0f)) villageEnglishIn++;
            }
            village.Recount(held, villageEnglish.Count);

            Vector3 playerAt = player.position;
            float distance = village.Distance(playerAt.x, playerAt.z);
            if (villageOn != (distance <= villageData.activeRange + (villageOn ? villageData.hysteresis : 0f)))
                villageOn = !villageOn;
            villageHunt = villageOn && village.Inside(playerAt.x, playerAt.z, villageData.huntMargin);
            // Full once the player hunts there and English plus Vikings inside reach maxMen.
            villageFull = villageHunt && villageEnglishIn + inside >= villageData.maxMen;

            // When the player hunts in the village, or the village holds all that is left, fit
            // village men go for the player instead of drawing more.
            if (villageHunt || village.AllThatIsLeft(army.Left))
            {
                ReleaseVillage(flank.Current != FlankPlan.Phase.None);
                return;
            }
            if (!villageOn || !pools.Ready) return;

            DrawEnglish(village.WantedEnglish(villageData.refillPerStep));
            DrawVikings(village.WantedVikings(villageData.refillPerStep, villageEnglishIn));
        }

        void ReleaseVillage(bool flanking)
        {
            for (int i = 0; i < vikings.Count; i++)
            {
                Enemy man = vikings[i];
                if (VillageMan(man) && VillageFit(man, companyOf[i], flanking)) man.GoForPlayer();
            }
        }

        /// <summary>
        /// Each new defender needs an unseen gate and a pooled ally, freeing a corpse if the pool
        /// is empty.
        /// </summary>
        void DrawEnglish(int want)
        {
            for (; want > 0; want--)
            {
                if (!GateSpot(out Vector3 gate)) return;
                MakeRoomForEnglishman();
                if (allyPool.Waiting == 0) return;
                Vector3 goal = VillageGoal();
                Vector3 toGoal = goal - gate;
                toGoal.y = 0f;
                Ally man = allyPool.Get(gate, toGoal.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toGoal) : Quaternion.identity);
                man.Spawn(data.ally, this, 0f, 0f);
                man.Village = true;
                man.GoMelee(goal, 0f, villageData.holdReach);
                villageEnglish.Add(man);
                village.EnglishCame();
            }
        }

        /// <summary>
        /// Takes raiders from the back of the queue, stopping at a leader, a static man, the field
        /// cap, a type that cannot come up, or no unseen gate.
        /// </summary>
        void DrawVikings(int want)
        {
            for (; want > 0 && raidEnd > raidNext; want--)
            {
                int last = raidEnd - 1;
                if (raidLeaders[last] || raidTypes[last].moveSpeed <= 0f || InField >= data.raidFieldCap || !spawner.CanComeUp(raidTypes[last]) || !GateSpot(out Vector3 gate))
                    return;
                raidEnd--;
                SpawnRaider(last, gate, true);
            }
        }

        /// <summary>
        /// Tries gates round-robin from a random start and returns the first unseen one, jittered
        /// and snapped.
        /// </summary>
        bool GateSpot(out Vector3 at)
        {
            Vector3 eye = view.position;
            Vector3 eyeForward = view.forward;
            Vector3 playerAt = player.position;
            int start = Random.Range(0, villageEntryCount);
            for (int i = 0; i < villageEntryCount; i++)
            {
                Vector3 entry = villageEntry[(start + i) % villageEntryCount];
                if (!SpawnSight.Unseen(entry, eye, eyeForward, playerAt, hiddenDepth, data.unseenSpawnDistance, viewAngle, false)) continue;
                Vector2 jitter = Random.insideUnitCircle * villageData.spotRadius;
                at = NavMesh.SamplePosition(entry + new Vector3(jitter.x, 0f, jitter.y), out NavMeshHit hit, villageGround, NavMesh.AllAreas) ? hit.position : entry;
                return true;
            }
            at = Vector3.zero;
            return false;
        }

        /// <summary>
        /// English arriving after the brawl has started go straight to a brawl spot.
        /// </summary>
        public void JoinMelee(Ally ally)
        {
            if (scattered && meleeCount > 0) SendEnglish(ally, 0f);
        }

        /// <summary>
        /// Returns the advanced point snapped within advanceSearch on dry ground, otherwise the
        /// post unchanged.
        /// </summary>
        public static Vector3 AdvancedPost(Vector3 post, Vector3 advance, float waterLevel)
        {
            if (NavMesh.SamplePosition(post + advance, out NavMeshHit hit, advanceSearch, NavMesh.AllAreas) && hit.position.y >= waterLevel)
                return hit.position;
            return post;
        }

        // ---- the defenders of a point --------------------------------------------

        void SpawnVikings(int most, bool anywhere)
        {
            // Anywhere skips the sight test. Otherwise a seen slot waits, and at most one
            // other-place search runs per call once stuck. The army counts as formed on the call
            // that empties pending.
            if (pendingCount == 0) return;
            Vector3 eye = view.position;
            Vector3 eyeForward = view.forward;
            Vector3 at = player.position;
            bool waitedLong = Time.time - openedAt >= unseenWait;
            if (waitedLong && !anywhere && !unseenWarned)
            {
                unseenWarned = true;
                if (Debug.isDebugBuild)
                    Debug.LogWarning(string.Format("PointBattle: {0} of {1} still waiting to come up unseen after {2} s; they now come up out of view, {3} m or more from the player.", pendingCount, PointName, unseenWait, SpawnSight.UnseenNearest), this);
            }

            int spawned = 0;
            bool tryElsewhere = !anywhere && SpawnSight.Stuck(Time.time - openedAt, unseenWait) && Time.time >= nextElsewhere;
            bool searched = false;
            int i = 0;
            while (i < pendingCount && spawned < most)
            {
                int k = pending[i];
                bool elsewhere = false;
                Vector3 where = posts[k];
                if (!spawner.CanComeUp(types[k]))
                {
                    i++;
                    continue;
                }
                if (!anywhere && !SpawnSight.Unseen(posts[k], eye, eyeForward, at, hiddenDepth, data.unseenSpawnDistance, viewAngle, waitedLong))
                {
                    if (!tryElsewhere || searched || !FindElsewhere(posts[k], types[k].moveSpeed, eye, eyeForward, at, out where))
                    {
                        searched |= tryElsewhere;
                        i++;
                        continue;
                    }
                    elsewhere = true;
                }
                SpawnViking(k, elsewhere, where);
                pending[i] = pending[--pendingCount];
                spawned++;
            }

            if (tryElsewhere && searched) nextElsewhere = Time.time + elsewhereEvery;
            if (pendingCount == 0) army.Formed();
        }

        /// <summary>
        /// A man brought up elsewhere walks to his snapped post. After the brawl starts, non-leader
        /// movers go to a brawl spot instead.
        /// </summary>
        void SpawnViking(int i, bool elsewhere, Vector3 where)
        {
            Vector3 post = NavMesh.SamplePosition(posts[i], out NavMeshHit hit, GroundSearch, NavMesh.AllAreas) ? hit.position : posts[i];
            Quaternion facing = Quaternion.LookRotation(forward);
            int company = companies[i];
            Enemy man = spawner.Spawn(types[i], elsewhere ? where : post, facing, onEnemyDied);
            man.HoldPost(post, data.rankGap);
            if (scattered && meleeCount > 0 && !isLeader[i] && types[i].moveSpeed > 0f) man.MovePost(MeleeGoal(post));
            man.DamageFactor = army.DamageFactor(company);
            if (pointMorale.Broken(point)) Break(man);
            // With no English left after the charge, men go for the player; in the last stand or
            // after a fallback give-up they leave their posts.
            if (englishArmy.Alive == 0 && !Holding)
                man.GoForPlayer();
            else if (army.Current == PointArmy.State.LastStand || GaveUpByFallback)
                man.LeavePost();

            vikings.Add(man);
            companyOf.Add(company);
            if (!isLeader[i]) return;

            man.OnlyPlayerCanKill = true;
            man.LeftToPlayer = true;
            leaders.Came(company, man);
            // Leaders placed ahead are recorded by the blocked-way tracker; the banner appears
            // behind the leader's post and cancels any fall in progress.
            if (data.points[point].companies[company].leaderAhead > 0f) way.Came(man);

            GameObject banner = Banner(company);
            if (banner != null)
            {
                bannerDrop.Cancel(company);
                banner.transform.SetPositionAndRotation(post - forward * bannerBehind, facing);
                banner.SetActive(true);
            }

            if (company != data.points[point].boss) return;
            leaders.BossCame(company);
            Changed?.Invoke();
        }

        /// <summary>
        /// Banner for a company of the open point, or null when the site has none for it.
        /// </summary>
        GameObject Banner(int company)
        {
            GameObject[] banners = sites[point].banners;
            if (banners == null || company >= banners.Length) return null;
            return banners[company];
        }

        // ---- what the English ask ------------------------------------------------

        public void MoveToSlot(NavMeshAgent agent, float lateral, float depth, float own, ref Vector3 lastSlot)
        {
            // The slot depth is shifted by the unit's current offset, so English units move
            // together.
            line.MoveToSlot(agent, lateral, depth - englishUnits[englishUnits.UnitOf(own)].Offset, ref lastSlot);
        }

        public float DepthAt(Vector3 position) => line.DepthAt(position);

        /// <summary>
        /// Village English are only taken off their list. Line English also update unit morale, the
        /// way and the army, and with none left every non-village Viking goes for the player.
        /// </summary>
        public void NotifyDied(Ally ally)
        {
            if (villageEnglish != null && villageEnglish.Remove(ally)) return;
            english.Remove(ally);
            if (englishUnits.Fell(ally, morale) && morale != null) ShakeAround(ally.transform.position, false);
            way.Fell(ally);
            if (englishArmy.Fell()) EnglishLost?.Invoke();
            if (englishArmy.Alive == 0)
            {
                for (int i = 0; i < vikings.Count; i++)
                    if (!VillageMan(vikings[i])) vikings[i].GoForPlayer();
            }
            Changed?.Invoke();
        }

        public void Release(Ally ally)
        {
            englishCorpses.Remove(ally);
            allyPool.Release(ally);
        }

        public void Fell(Ally ally)
        {
            englishCorpses.Add(ally);
        }

        public void Revived(Ally ally)
        {
            englishCorpses.Remove(ally);
        }

        /// <summary>
        /// Frees one corpse back to the pool only when no ally is waiting.
        /// </summary>
        public void MakeRoomForEnglishman()
        {
            if (allyPool.Waiting == 0) englishCorpses.Take(allyPool);
        }

        object KindOfEnglish(Ally ally) => allyPool;

        static bool IsSinking(Ally ally) => ally.Sinking;

        static void Sink(Ally ally)
        {
            ally.Sink();
        }

        void TakeAway(Ally ally)
        {
            ally.Sink();
            allyPool.Release(ally);
        }

        // ---- deaths and withdrawals ---------------------------------------------

        void HandleEnemyDied(Enemy enemy)
        {
            // Removes the man from both lists by swap at the same index, keeping them aligned.
            int index = vikings.IndexOf(enemy);
            int company = companyOf[index];
            if (enemy.Withdrawing) withdrawers--;
            RemoveAtSwap(vikings, index);
            RemoveAtSwap(companyOf, index);

            bool leaderFell = leaders.Fell(company, enemy);
            // A leader falling may break his point; otherwise it is reported as slain.
            bool broke = leaderFell && pointMorale.LeaderGone(PointOf(company));
            if (leaderFell && !broke) News?.Invoke(WarNews.Kind.Slain, company);
            if (broke) BreakPoint(PointOf(company), enemy.transform.position);

            bool ownUnit = company < vikingUnits.Length;
            if (ownUnit)
            {
                if (morale != null)
                    vikingUnits[company].Fell(leaderFell, morale);
                else
                    vikingUnits[company].Fell(leaderFell);
            }
            if (leaderFell && morale != null) ShakeAround(enemy.transform.position, true);

            // Player kills count for the director, and during relief they feed the objective,
            // whose answer is raised at once.
            if (enemy.KilledByPlayer)
            {
                director.NotifyKill();
                if (ownUnit && relief != null && relief.Active)
                {
                    relief.Killed(company, leaderFell);
                    RaiseRelief(relief.Answer(vikingUnits));
                }
            }

            bool wayOpened = way.Fell(enemy);
            PointArmy.Outcome outcome = army.Fell(company, leaderFell);
            // A charge outcome starts the charge. Otherwise an opened way sends the English on,
            // unless the point is holding or just cleared.
            if ((outcome & PointArmy.Outcome.Charge) != 0)
                StartCharge();
            else if (wayOpened && !Holding && (outcome & PointArmy.Outcome.Cleared) == 0)
                SendEnglishOn();

            // When a leader falls the banner drops and the company's damage factor is reapplied to
            // its men.
            if ((outcome & PointArmy.Outcome.LeaderFell) != 0)
            {
                DropBanner(company);
                float factor = army.DamageFactor(company);
                for (int i = 0; i < vikings.Count; i++)
                    if (companyOf[i] == company) vikings[i].DamageFactor = factor;
            }

            // Player kills in the clash may make the volley watcher report a falter.
            if (ownUnit && enemy.KilledByPlayer && volley != null && army.Current == PointArmy.State.Clash && volley.Killed(company, Time.time))
                Falter(company);

            Settled(outcome);
            Changed?.Invoke();
        }

        void DropBanner(int company)
        {
            GameObject banner = Banner(company);
            if (banner != null && banner.activeSelf)
                bannerDrop.Begin(company, banner, banner.transform.forward, Time.time);
        }

        /// <summary>
        /// Own companies belong to the open point; raid companies map through raidPointOf.
        /// </summary>
        int PointOf(int company) => company < vikingUnits.Length ? point : raidPointOf[company - vikingUnits.Length];

        /// <summary>
        /// Breaks every spawned man of the point, plus hill throwers when it is the open point.
        /// </summary>
        void BreakPoint(int broken, Vector3 at)
        {
            for (int i = 0; i < vikings.Count; i++)
                if (PointOf(companyOf[i]) == broken) Break(vikings[i]);
            if (broken == point && hillThrowers != null)
                for (int i = 0; i < hillThrowers.Men.Count; i++) Break(hillThrowers.Men[i]);
            BrokenTotal++;
            LastBrokenAt = Time.time;
            PointBroken?.Invoke(at);
            News?.Invoke(WarNews.Kind.Broken, broken);
            Changed?.Invoke();
        }

        void Break(Enemy man)
        {
            // Men already demoralised or static are not broken again.
            if (man.Demoralized || man.Data.moveSpeed <= 0f) return;
            man.Demoralize(data.brokenHealth, data.brokenStrike, data.brokenMiss);
            if (morale != null) man.Shake(morale, morale.disorderSeconds);
        }

        /// <summary>
        /// The faltering unit and its neighbours, clamped to the line, fall into disorder and hold
        /// for stallSeconds, skipping dead, routed or flanking units.
        /// </summary>
        void Falter(int company)
        {
            ReliefData help = data.relief;
            FalterAt = Time.time;
            FalterCompany = company;
            for (int c = Mathf.Max(0, company - 1); c <= Mathf.Min(vikingUnits.Length - 1, company + 1); c++)
            {
                BattleUnit unit = vikingUnits[c];
                if (unit.Strength <= 0 || unit.Routed || unit.Order == UnitOrder.Flank) continue;
                unit.Disorder(help.falterDisorder);
                unit.Command(UnitOrder.Hold, help.stallSeconds);
            }
            FrontFaltered?.Invoke(UnitAt(true, company));
        }

        void Settled(PointArmy.Outcome outcome)
        {
            // In the last stand each man either goes for the player or leaves his post, as Enemy
            // decides from withdrawal and speed.
            if ((outcome & PointArmy.Outcome.LastStand) != 0)
            {
                for (int i = 0; i < vikings.Count; i++)
                {
                    Enemy man = vikings[i];
                    if (Enemy.GoesForPlayerInLastStand(man.Withdrawing, man.Data.moveSpeed))
                        man.GoForPlayer();
                    else
                        man.LeavePost();
                }
            }
            if ((outcome & PointArmy.Outcome.Cleared) != 0) FinishPoint(outcome);
        }

        void FinishPoint(PointArmy.Outcome outcome)
        {
            groundTaking = false;
            PointClearedAt = Time.time;
            director.NotifyPointCleared(PointName);
            // The stage ends when won, at the configured last point, or whenever raids run;
            // otherwise the next point opens.
            if ((outcome & PointArmy.Outcome.StageWon) != 0 || point == data.stageEndsAfterPoint || raid != null)
            {
                director.ClearStage();
                return;
            }
            Open(point + 1);
        }

        /// <summary>
        /// Only movers withdraw unless all are sent. Start times are spread randomly over
        /// withdrawSpread, with a timeout.
        /// </summary>
        void BeginWithdrawal(int index, float now, bool all)
        {
            Enemy man = vikings[index];
            if (man.Withdrawing || (!all && man.Data.moveSpeed <= 0f)) return;
            man.Withdraw(AdvancedPost(man.Post, -forward * morale.routBack, data.waterLevel), morale.routSpeed, now + Random.value * morale.withdrawSpread, now + morale.withdrawTimeout);
            withdrawers++;
        }

        /// <summary>
        /// Walks backward because a release swaps the last man into the index; the guard skips any
        /// index left past the end.
        /// </summary>
        void StepWithdrawals()
        {
            float now = Time.time;
            nextWithdrawStep = now + withdrawStepEvery;
            for (int i = vikings.Count - 1; i >= 0; i--)
            {
                if (i >= vikings.Count) continue;
                Enemy man = vikings[i];
                if (man.Withdrawing && man.ReachedWithdrawal(now, withdrawArrived)) ReleaseWithdrawn(i);
            }
            if (groundTaking && vikings.Count == 0 && army.Current != PointArmy.State.Cleared)
                FinishPoint(army.TakeGround());
        }

        /// <summary>
        /// Like a death, but the man is returned to the spawner; during ground taking the army
        /// outcome is left to StepWithdrawals.
        /// </summary>
        void ReleaseWithdrawn(int index)
        {
            Enemy man = vikings[index];
            int company = companyOf[index];
            RemoveAtSwap(vikings, index);
            RemoveAtSwap(companyOf, index);
            withdrawers--;
            WithdrawnTotal++;

            bool leaderGone = leaders.Fell(company, man);
            if (leaderGone && pointMorale.LeaderGone(PointOf(company))) BreakPoint(PointOf(company), man.transform.position);
            if (company < vikingUnits.Length) vikingUnits[company].Fell(leaderGone);
            if (leaderGone) DropBanner(company);

            bool wayOpened = way.Fell(man);
            spawner.Release(man);
            if (wayOpened && !Holding) SendEnglishOn();
            if (!groundTaking) Settled(army.Withdraw());
            Changed?.Invoke();
        }

        /// <summary>
        /// Removal without keeping order: removing index 1 from a, b, c, d gives a, d, c.
        /// </summary>
        static void RemoveAtSwap<T>(List<T> list, int index)
        {
            int last = list.Count - 1;
            list[index] = list[last];
            list.RemoveAt(last);
        }
    }
}
