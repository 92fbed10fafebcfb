/*
 * Builds every data asset and prefab the scenes use, in code, once per Library. The constructor
 * runs the Make steps in the order the references need. Prefabs come first, since the men take the
 * throwing axe and the soldier avatars; the men come before the camps that group them. The camps,
 * the skirmisher, the huscarl and the English soldier come before the battle that points at them.
 * Each asset comes from Data with its name, and only the fields set here are changed; scenes then
 * read the public fields, and a caller may null one afterwards, as Game.Boot does with Battle.
 */
using UnityEngine;
using static ChainmailAndLead.Host.Wiring;

namespace ChainmailAndLead.Host
{
    // The project's assets: the data the scenes point at (ScriptableObjects with their values) and
    // the prefabs (Prefabs.cs). Made once per run, as a project's assets are loaded once; a scene
    // load keeps them. A test may change a value here before it loads the scene that reads it.
    public sealed partial class Library
    {
        // Guns.
        public WeaponData Carbine, Shotgun, Rifle;
        /// <summary>
        /// Only the display name is set on the grenade data.
        /// </summary>
        public GrenadeData Grenades;
        public BlastDazeData BlastDaze;
        public VoiceData Voices;

        // The ground.
        public TerrainLayer Grass, Mud, Rock, Planks;
        /// <summary>
        /// Each surface lists the terrain layers it answers for, and Water lists none.
        /// </summary>
        public SurfaceImpactData Dirt, Stone, Wood, Water;

        // The Vikings and the English.
        public DeathLiftData DeathLifts;
        public EnemyData Spearman, Shieldman, AxeThrower, Huscarl, Guard, Skirmisher;
        /// <summary>
        /// The camp captains and company leaders, all built by Captain.
        /// </summary>
        public EnemyData Ulf, Sigurd, Harald, Ivar, Bjorn, Ragnar;
        public AllyData EnglishSoldier;

        // The camps, and the point battle.
        public CampData RaidersCamp, RaidersCampBig, LongshipCamp, HallCamp;
        public CampData FordLeft, FordRight, RidgeCompany, HallCompany;
        /// <summary>
        /// Can be set to null after construction, which leaves the rest of the battle data built.
        /// </summary>
        public BattleData Battle;
        public MoraleData Morale;
        public GeneralData VikingGeneral, EnglishGeneral;
        public ReliefData Relief;
        public RaidThrowData RaidThrow;
        public ThrowerData HillThrowers;
        public VillageData Village;
        public CrowdData FarCrowds, NearCrowds;

        /// <summary>
        /// Moving MakeBattle above MakeCamps would hand the battle's companies null troops, and
        /// moving MakeMen above MakePrefabs would give the throwers no axe.
        /// </summary>
        public Library()
        {
            MakePrefabs();
            MakeGuns();
            MakeGround();
            MakeMen();
            MakeCamps();
            MakeBattle();
        }

        void MakeGuns()
        {
            // Fields the carbine leaves unset, such as pellets or range, keep whatever the new
            // WeaponData holds.
            Carbine = Data<WeaponData>("Carbine");
            Carbine.displayName = "Carbine";
            Carbine.model = GunModel("Carbine Model", 0.9f);
            Carbine.icon = Icon("carbine");
            Carbine.shotSounds = Clips("carbine shot", 3, 0.4f);
            Carbine.tailSounds = Clips("carbine tail", 2, 1.2f);
            Carbine.reloadSounds = Clips("carbine reload", 1, 1.5f);
            Carbine.damage = 45f;
            Carbine.fireRate = 9f;
            // The carbine is the only automatic gun of the three, and its 30-round magazine
            // compares with 6 for the shotgun and 5 for the rifle.
            Carbine.automatic = true;
            Carbine.magazineSize = 30;
            Carbine.reloadTime = 1.8f;
            Carbine.penetration = 1;
            Carbine.shieldDamage = 12f;
            Carbine.holdPose = 0f;

            Shotgun = Data<WeaponData>("Shotgun");
            Shotgun.displayName = "Shotgun";
            Shotgun.model = GunModel("Shotgun Model", 0.8f);
            Shotgun.icon = Icon("shotgun");
            Shotgun.shotSounds = Clips("shotgun shot", 2, 0.6f);
            Shotgun.tailSounds = Clips("shotgun tail", 2, 1.5f);
            Shotgun.reloadSounds = Clips("shotgun shell", 2, 0.5f);
            Shotgun.damage = 22f;
            // Of the three guns, only the shotgun sets pellets, range, shield pass-through, and
            // the knock and shove values.
            Shotgun.pelletsPerShot = 8;
            Shotgun.fireRate = 1.4f;
            Shotgun.automatic = false;
            Shotgun.range = 40f;
            Shotgun.magazineSize = 6;
            Shotgun.reloadTime = 0.5f;
            Shotgun.reloadsPerRound = true;
            Shotgun.hipSpread = 4f;
            Shotgun.adsSpread = 3f;
            Shotgun.shieldDamage = 60f;
            Shotgun.damageThroughShield = 0.2f;
            Shotgun.pumpStroke = 0.08f;
            Shotgun.knockKillNear = 7f;
            Shotgun.knockKillFar = 2f;
            Shotgun.knockLift = 2.5f;
            Shotgun.knockSpin = 240f;
            Shotgun.knockFarDistance = 15f;
            Shotgun.shoveDistance = 1.2f;
            Shotgun.shoveSeconds = 0.25f;
            Shotgun.recoilPitch = 2.5f;
            Shotgun.kickPitch = 2f;
            Shotgun.bodyRock = 4f;
            Shotgun.holdPose = 0.5f;
            Shotgun.moveSpeedMultiplier = 0.95f;

            Rifle = Data<WeaponData>("Rifle");
            Rifle.displayName = "Rifle";
            Rifle.model = GunModel("Rifle Model", 1.1f);
            Rifle.icon = Icon("rifle");
            Rifle.shotSounds = Clips("rifle shot", 2, 0.5f);
            Rifle.tailSounds = Clips("rifle tail", 2, 2f);
            Rifle.reloadSounds = Clips("rifle reload", 1, 2.2f);
            Rifle.damage = 150f;
            Rifle.fireRate = 1.2f;
            Rifle.automatic = false;
            Rifle.magazineSize = 5;
            Rifle.reloadTime = 2.4f;
            // The rifle's penetration is 2, against the carbine's 1; the shotgun sets none.
            Rifle.penetration = 2;
            Rifle.staggersLeaders = true;
            // Only the rifle sets a scope zoom, and its aimed spread is 0.
            Rifle.scopeZoom = 4f;
            Rifle.adsSpread = 0f;
            Rifle.hipSpread = 3f;
            Rifle.muzzleVelocity = 800f;
            Rifle.shieldDamage = 30f;
            Rifle.recoilPitch = 3f;
            // holdPose runs 0, 0.5 and 1 across the carbine, shotgun and rifle.
            Rifle.holdPose = 1f;
            Rifle.moveSpeedMultiplier = 0.9f;

            Grenades = Data<GrenadeData>("Grenade");
            Grenades.displayName = "Grenade";

            BlastDaze = Data<BlastDazeData>("Blast Daze");
            // The daze tone is a single clip, unlike the clip sets the guns take.
            BlastDaze.toneClip = Clip("ear whine", 1.5f);

            Voices = Data<VoiceData>("Voices");
            // Every voice entry is a set of clips, except the horn, which is a single clip.
            Voices.hurt = Clips("hurt cry", 4, 0.6f);
            Voices.death = Clips("death cry", 4, 1.1f);
            Voices.battleCry = Clips("battle cry", 2, 1.5f);
            Voices.crowdCharge = Clips("charge crowd", 1, 6f);
            Voices.whoosh = Clips("whoosh", 2, 0.4f);
            Voices.horn = Clip("war horn", 3f);
        }

        static Sprite Icon(string name)
        {
            // Icons are bare named sprites, so the name is all that tells them apart.
            var sprite = new Sprite();
            sprite.name = name;
            return sprite;
        }

        void MakeGround()
        {
            Grass = Layer("Grass");
            Mud = Layer("Mud");
            Rock = Layer("Rock");
            Planks = Layer("Planks");

            // Dirt answers for two layers, grass and mud. Each surface's sounds are named from its
            // own name in lower case, "dirt hit" here.
            Dirt = Surface("Dirt", SurfaceKind.Dirt, new[] { Grass, Mud });
            Dirt.puffCount = 6;
            Dirt.chipCount = 3;
            Dirt.holeCellMin = 2;
            Dirt.holeCellMax = 4;

            Stone = Surface("Stone", SurfaceKind.Stone, new[] { Rock });
            Stone.chipCount = 6;
            Stone.sparkCount = 4;
            Stone.puffColor = new Color(0.6f, 0.6f, 0.58f, 0.5f);
            Stone.puffCount = 2;

            Wood = Surface("Wood", SurfaceKind.Wood, new[] { Planks });
            Wood.chipCount = 8;
            Wood.chipColor = new Color(0.45f, 0.3f, 0.16f, 1f);
            // Wood sets only the upper hole-cell bound, 1, while Dirt sets both, 2 to 4.
            Wood.holeCellMax = 1;

            // An empty array rather than null, so water matches no terrain layer.
            Water = Surface("Water", SurfaceKind.Water, new TerrainLayer[0]);
            Water.dropCount = 10;
            // Water is the only surface that leaves no hole and plays at half volume.
            Water.leavesHole = false;
            Water.volume = 0.5f;
        }

        static TerrainLayer Layer(string name)
        {
            var layer = new TerrainLayer();
            layer.name = name;
            return layer;
        }

        static SurfaceImpactData Surface(string name, SurfaceKind kind, TerrainLayer[] layers)
        {
            var surface = Data<SurfaceImpactData>(name);
            surface.kind = kind;
            surface.terrainLayers = layers;
            surface.sounds = Clips(name.ToLowerInvariant() + " hit", 3, 0.3f);
            return surface;
        }

        void MakeMen()
        {
            DeathLifts = Data<DeathLiftData>("Death Lifts");
            // Four lifts, two per soldier avatar, each naming a death pose state and a height in
            // metres.
            DeathLifts.lifts = new[]
            {
                new DeathLiftData.Lift { avatar = SoldierAvatars[0], state = DeathPoses.FrontState, metres = 0.12f },
                new DeathLiftData.Lift { avatar = SoldierAvatars[0], state = DeathPoses.BackState, metres = 0.18f },
                new DeathLiftData.Lift { avatar = SoldierAvatars[1], state = DeathPoses.HeadBackState, metres = 0.2f },
                new DeathLiftData.Lift { avatar = SoldierAvatars[1], state = DeathPoses.RunningState, metres = 0.25f },
            };

            // The spearman changes only attack damage on top of what Enemy sets.
            Spearman = Enemy("Viking Spearman", VikingPrefab("Viking Spearman", false, false));
            Spearman.attackDamage = 8f;

            Shieldman = Enemy("Viking Shieldman", VikingPrefab("Viking Shieldman", true, false));
            Shieldman.maxHealth = 120f;
            Shieldman.shieldHealth = 120f;
            // Only the shieldman has armourFallsWithShield set.
            Shieldman.armourFallsWithShield = true;
            Shieldman.armouredDamage = 0.35f;
            Shieldman.armouredArc = 120f;
            Shieldman.moveSpeed = 3.8f;

            AxeThrower = Enemy("Viking Axe Thrower", VikingPrefab("Viking Axe Thrower", false, false));
            AxeThrower.maxHealth = 80f;
            AxeThrower.projectilePrefab = ThrowingAxe;
            AxeThrower.attackRange = 18f;
            AxeThrower.engageRange = 30f;
            AxeThrower.attackDamage = 12f;
            AxeThrower.attackWindup = 0.6f;
            AxeThrower.attackCooldown = 3f;

            Huscarl = Enemy("Huscarl", VikingPrefab("Huscarl", true, true));
            Huscarl.maxHealth = 260f;
            Huscarl.armouredDamage = 0.5f;
            Huscarl.headshotMultiplier = 2f;
            Huscarl.shieldHealth = 200f;
            // The huscarl staggers only heavily, with a gap of 2; the captains use 3.
            Huscarl.heavyStaggerOnly = true;
            Huscarl.staggerGap = 2f;
            Huscarl.attackDamage = 18f;
            Huscarl.moveSpeed = 3.5f;
            Huscarl.shoveDistance = 3f;
            Huscarl.voicePitch = 0.85f;
            // ignoresAttackSlots is set to false explicitly here.
            Huscarl.ignoresAttackSlots = false;

            Guard = Enemy("Viking Guard", VikingPrefab("Viking Guard", true, false));
            // The guard's moveSpeed is 0, with a separate walkSpeed of 1.5 and guard-walk values;
            // Captain sets the same guard fields for the leaders.
            Guard.moveSpeed = 0f;
            Guard.walkSpeed = 1.5f;
            Guard.maxHealth = 140f;
            Guard.shieldHealth = 100f;
            Guard.armouredDamage = 0.3f;
            Guard.armouredArc = 160f;
            Guard.guardWalkWithin = 12f;
            Guard.guardStep = 2f;
            Guard.projectilePrefab = ThrowingAxe;
            Guard.throwRange = 25f;
            Guard.throwCooldown = 3f;

            Skirmisher = Enemy("Viking Skirmisher", VikingPrefab("Viking Skirmisher", false, false));
            Skirmisher.maxHealth = 70f;
            Skirmisher.projectilePrefab = ThrowingAxe;
            // Only the skirmisher is a volley thrower, and the hill throwers use this data.
            Skirmisher.volleyThrower = true;
            Skirmisher.attackDamage = 15f;
            Skirmisher.attackRange = 9f;   // stops within 7.2 m of his mark: inside the squad's arriveWithin

            // The captains of the camps and the leaders of the companies: only the player kills them.
            Ulf = Captain("Ulf the Raider", 400f, 4f);
            // Sigurd and Harald have speed 0, so Captain gives them the throwing axe; the four who
            // move get none.
            Sigurd = Captain("Sigurd Longship", 500f, 0f);
            Harald = Captain("Jarl Harald", 900f, 0f);
            Ivar = Captain("Ivar the Boneless", 350f, 3.6f);
            Bjorn = Captain("Bjorn Ironside", 350f, 3.6f);
            Ragnar = Captain("Ragnar", 500f, 3.4f);

            EnglishSoldier = Data<AllyData>("English Soldier");
            EnglishSoldier.displayName = "English Soldier";
            // The English soldier shares the Vikings' death lifts.
            EnglishSoldier.prefab = AllyPrefab;
            EnglishSoldier.deathLifts = DeathLifts;
            EnglishSoldier.attackDamage = 9f;
        }

        EnemyData Enemy(string name, Enemy prefab)
        {
            // Every enemy's display name is its asset name.
            EnemyData data = Data<EnemyData>(name);
            data.displayName = name;
            data.prefab = prefab;
            data.deathLifts = DeathLifts;
            return data;
        }

        EnemyData Captain(string name, float health, float speed)
        {
            // Captains take a prefab built with both flags true, as the huscarl does.
            EnemyData data = Enemy(name, VikingPrefab(name, true, true));
            data.maxHealth = health;
            data.moveSpeed = speed;
            data.armouredDamage = 0.6f;
            data.headshotMultiplier = 2.5f;
            data.heavyStaggerOnly = true;
            data.staggerGap = 3f;
            data.attackDamage = 20f;
            data.shoveDistance = 2.5f;
            data.voicePitch = 0.8f;
            data.shieldHealth = 250f;
            data.guardWalkWithin = 10f;
            data.guardStep = 1.5f;
            // A captain with speed 0 throws axes. One who moves gets null, which replaces any
            // projectile the data held.
            data.projectilePrefab = speed > 0f ? null : ThrowingAxe;
            return data;
        }

        void MakeCamps()
        {
            // Men in each camp besides the captain: 8 for the raiders, 12 for the big raiders'
            // camp (which has no captain), 10 for the longship and 10 for the hall.
            RaidersCamp = Camp("Raiders' Camp", Ulf, Group(Spearman, 6), Group(AxeThrower, 2));
            RaidersCampBig = Camp("Raiders' Camp", null, Group(Spearman, 8), Group(Shieldman, 2), Group(AxeThrower, 2));
            LongshipCamp = Camp("Longship Camp", Sigurd, Group(Shieldman, 4), Group(Spearman, 4), Group(Guard, 2));
            HallCamp = Camp("Jarl's Hall", Harald, Group(Huscarl, 2), Group(Shieldman, 4), Group(Guard, 2), Group(AxeThrower, 2));
            // Harald serves both the hall camp and the hall company as one shared EnemyData. Each
            // camp sets its own captainName instead of changing him.
            HallCamp.captainName = "Jarl Harald of the Hall";

            // The battle companies hold 11 men at Ford Left, 11 at Ford Right, 10 on the Ridge and
            // 12 at the Hall, each with a leader.
            FordLeft = Camp("Ford Left", Ivar, Group(Shieldman, 6), Group(Spearman, 5));
            FordRight = Camp("Ford Right", Bjorn, Group(Shieldman, 5), Group(Spearman, 4), Group(AxeThrower, 2));
            RidgeCompany = Camp("Ridge Company", Ragnar, Group(Huscarl, 2), Group(Spearman, 8));
            HallCompany = Camp("Hall Company", Harald, Group(Shieldman, 6), Group(Spearman, 6));
            HallCompany.captainName = "Harald's Huscarls";
        }

        /// <summary>
        /// Pairs an enemy type with a head count.
        /// </summary>
        static CampData.Group Group(EnemyData enemy, int count) => new CampData.Group { enemy = enemy, count = count };

        static CampData Camp(string name, EnemyData captain, params CampData.Group[] groups)
        {
            // The asset and its display name take the same string, so both raiders' camps carry
            // the same name.
            CampData camp = Data<CampData>(name);
            camp.displayName = name;
            camp.captain = captain;
            camp.groups = groups;
            return camp;
        }

        void MakeBattle()
        {
            Morale = Data<MoraleData>("Morale");
            Morale.leaderlessWithdraw = true;
            Morale.withdrawAfterBreaks = 1;

            VikingGeneral = Data<GeneralData>("Viking General");
            VikingGeneral.canFlank = true;
            EnglishGeneral = Data<GeneralData>("English General");

            Relief = Data<ReliefData>("Relief");

            RaidThrow = Data<RaidThrowData>("Raid Throw");
            RaidThrow.projectilePrefab = ThrowingAxe;

            HillThrowers = Data<ThrowerData>("Hill Throwers");
            // The hill throwers are six skirmishers set in 3 columns.
            HillThrowers.thrower = Skirmisher;
            HillThrowers.count = 6;
            HillThrowers.columns = 3;

            Village = Data<VillageData>("Village");
            // Point index 0 is The Ford, the first entry of Battle.points below.
            Village.point = 0;
            // A 36 m square centred on VillageAt, which takes in the four houses StageScene places
            // 12 m out on each axis.
            Village.boxMin = new Vector2(StageScene.VillageAt.x - 18f, StageScene.VillageAt.z - 18f);
            Village.boxMax = new Vector2(StageScene.VillageAt.x + 18f, StageScene.VillageAt.z + 18f);
            Village.groundY = StageScene.Ground;
            // Five flat spots, four of them 8 m out on both axes and one at the centre, all inside
            // the ring of houses.
            Village.spots = new[]
            {
                Flat(StageScene.VillageAt, -8f, -8f), Flat(StageScene.VillageAt, 8f, -8f),
                Flat(StageScene.VillageAt, -8f, 8f), Flat(StageScene.VillageAt, 8f, 8f),
                Flat(StageScene.VillageAt, 0f, 0f),
            };
            // Entries lie 22 m south and east of the centre, outside the 18 m box, on the sides
            // where StageScene puts the gates.
            Village.entries = new[]
            {
                Flat(StageScene.VillageAt, 0f, -22f), Flat(StageScene.VillageAt, 22f, 0f),
            };
            Village.maxMen = 16;
            Village.refillBelow = 12;
            Village.looterBudget = 24;
            Village.englishBudget = 24;
            Village.garrisonMin = 4;
            Village.refillPerStep = 3;

            Battle = Data<BattleData>("Battle of the Ford");
            // Three points, one per StageScene anchor, so none is shifted north. Only the Ford has
            // two companies, and so two banners. leaderAhead is 0 and 2 at the Ford, unset on the
            // Ridge and 1.5 at the Hall.
            Battle.points = new[]
            {
                new BattleData.Point
                {
                    displayName = "The Ford",
                    companies = new[]
                    {
                        new BattleData.Company { troops = FordLeft, leaderAhead = 0f },
                        new BattleData.Company { troops = FordRight, leaderAhead = 2f },
                    },
                    ranks = 3, spacing = 1.6f, standOff = 6f, boss = 1,
                },
                new BattleData.Point
                {
                    displayName = "The Ridge",
                    companies = new[] { new BattleData.Company { troops = RidgeCompany } },
                    ranks = 2, spacing = 1.6f, standOff = 6f, boss = 0,
                },
                new BattleData.Point
                {
                    displayName = "The Hall",
                    companies = new[] { new BattleData.Company { troops = HallCompany, leaderAhead = 1.5f } },
                    ranks = 2, spacing = 1.6f, standOff = 6f, boss = 0,
                },
            };
            Battle.ally = EnglishSoldier;
            Battle.refill = BattleData.Refill.SquadEachPoint;
            Battle.morale = Morale;
            Battle.vikingGeneral = VikingGeneral;
            Battle.englishGeneral = EnglishGeneral;
            Battle.relief = Relief;
            Battle.raidThrow = RaidThrow;
            Battle.throwers = HillThrowers;
            Battle.raidSize = 8;
            Battle.village = Village;
            // Heavy raiders use the huscarl data.
            Battle.raidHeavy = Huscarl;
            Battle.englishCount = 45;
            Battle.squadSize = 6;
            // StageScene makes one English banner for each of these units.
            Battle.englishUnits = 3;
            // The water level, and the village ground height above, come from StageScene's
            // constants, so the data and the scene agree.
            Battle.waterLevel = StageScene.WaterLevel;
            Battle.raidFieldCap = 60;
            Battle.raidIdleBelow = 6;
            Battle.raidHeavyMinWave = 4;
            Battle.raidHeavyTwoAt = 12;
            Battle.raidHeavyPool = 2;
            Battle.frontPerStep = 10;

            // The far blocks face each other across the field: Vikings at z 380 facing 180, the
            // English at z 20 facing 0, each 20 by 4, or 80 men. Only the English block marches,
            // with a march length of 20.
            FarCrowds = Crowd("Far Crowds", new CrowdData.Block
            {
                viking = true, center = new Vector3(200f, 0f, 380f), facing = 180f,
                columns = 20, rows = 4, spacing = 1.5f, motion = CrowdData.Motion.Hold, marchSpeed = 1f,
            }, new CrowdData.Block
            {
                viking = false, center = new Vector3(200f, 0f, 20f), facing = 0f,
                columns = 20, rows = 4, spacing = 1.5f, motion = CrowdData.Motion.March, marchSpeed = 1.2f, marchLength = 20f,
            });
            // The near blocks are 12 by 3, or 36 men each. Their centres are about 21 m apart, and
            // their facings of 250 and 70 are 180° apart.
            NearCrowds = Crowd("Near Crowds", new CrowdData.Block
            {
                viking = true, center = new Vector3(320f, 0f, 250f), facing = 250f,
                columns = 12, rows = 3, spacing = 1.4f, motion = CrowdData.Motion.Clash, marchSpeed = 1f,
            }, new CrowdData.Block
            {
                viking = false, center = new Vector3(300f, 0f, 244f), facing = 70f,
                columns = 12, rows = 3, spacing = 1.4f, motion = CrowdData.Motion.Clash, marchSpeed = 1f,
            });
        }

        /// <summary>
        /// Drops the height: Flat(VillageAt, 0, −22) gives (VillageAt.x, VillageAt.z − 22).
        /// </summary>
        static Vector2 Flat(Vector3 at, float x, float z) => new Vector2(at.x + x, at.z + z);

        CrowdData Crowd(string name, params CrowdData.Block[] blocks)
        {
            CrowdData crowd = Data<CrowdData>(name);
            // Every crowd shares the soldier mesh and the "Crowd Soldier" material.
            crowd.mesh = SoldierMesh;
            crowd.material = Wiring.Material("Crowd Soldier");
            crowd.blocks = blocks;
            return crowd;
        }
    }
}
