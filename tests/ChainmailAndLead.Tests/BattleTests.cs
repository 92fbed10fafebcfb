using System;
using System.IO;
using ChainmailAndLead;
using ChainmailAndLead.Host;
using UnityEngine;
using Xunit;

namespace ChainmailAndLead.Tests
{
    // The point battle as the stage holds it, one job a test: each boots the stage with the battle's
    // values set for the case (short timers, few English), then puts the player, the men and the
    // units' morale where the case needs them, and reads the battle, its units and the HUD.
    public class BattleTests
    {
        /// <summary>
        /// Clears the static scene left by the previous test; without it, old men and units would
        /// stay in PlayerLoop.All. The setup runs after Boot, once Assets exists, and before Load,
        /// so the stage is built with the changed values.
        /// </summary>
        static Game Stage(Action<Library> setup = null)
        {
            PlayerLoop.DestroyAll();
            var game = new Game(new StringWriter());
            // A fresh file name from a new Guid each time, so no test reads what another one
            // saved.
            game.Boot(Path.Combine(Path.GetTempPath(), "battle-test-" + Guid.NewGuid().ToString("N") + ".json"));
            UnityEngine.Random.InitState(1066); // the same run each time
            setup?.Invoke(game.Assets);
            game.Load(StageScene.Name);
            return game;
        }

        static PointBattle Battle() => One<PointBattle>();

        /// <summary>
        /// 1e6 damage goes through Health, as the player's blows do. It kills even a leader, whom
        /// TakeSoldierBlow leaves unhurt.
        /// </summary>
        static void Kill(Enemy man) => man.Health.TakeDamage(1e6f);

        // Kills the men in the field (the player's blows) until only this many are left.
        static void KillDownTo(Game game, PointBattle battle, int left)
        {
            // The loop stops when the point changes, because the next point's men are a new set
            // and must not be killed here. It also stops after 600 frames, 10 s at 60 steps a
            // second, so a stuck case ends.
            int point = battle.CurrentPoint;
            for (int frames = 0; battle.Left > left && battle.CurrentPoint == point && frames < 600; frames++)
            {
                // Kill may take men off battle.InScene, so the loop walks a copy to keep the
                // foreach valid.
                var men = new System.Collections.Generic.List<Enemy>(battle.InScene);
                foreach (Enemy man in men)
                    if (battle.Left > left && !man.Health.IsDead) Kill(man);
                game.Step();
            }
        }

        /// <summary>
        /// 60 steps stand for one second, so 1.5 gives 90 steps. done is checked before each step
        /// and once more after the last, so a condition met on the final step still counts.
        /// </summary>
        static bool StepUntil(Game game, Func<bool> done, float seconds)
        {
            for (int i = 0; i < seconds * 60f; i++)
            {
                if (done()) return true;
                game.Step();
            }
            return done();
        }

        /// <summary>
        /// Gives the first live T, or null when the scene has none.
        /// </summary>
        static T One<T>() where T : Component { foreach (T c in PlayerLoop.All<T>()) return c; return null; }

        // A spot this far ahead of a point's wall, towards the English (the points face south).
        static Vector3 Ahead(PointBattle battle, int point, float metres) => battle.PointAt(point) + Vector3.back * metres;

        static void Teleport(Vector3 at)
        {
            // Puts the player on the ground at that x, z; the y passed in is ignored.
            at.y = StageScene.HeightAt(at.x, at.z, true);
            One<PlayerController>().transform.position = at;
        }

        [Fact]
        public void MoraleAndOrders()
        {
            Game game = Stage(a =>
            {
                // With no raids and timers of one second, the only men and orders are those the
                // case makes, and each general decides within the short waits below.
                a.Battle.raidSize = 0;
                a.Battle.englishCount = 15;
                a.Morale.vikingsStand = false;
                a.Morale.rallyAfter = 1f;
                a.VikingGeneral.thinkMin = a.VikingGeneral.thinkMax = 1f;
                a.EnglishGeneral.thinkMin = a.EnglishGeneral.thinkMax = 1f;
            });
            PointBattle battle = Battle();
            Teleport(Ahead(battle, 0, 45f));
            // The player near the wall: the clash starts as soon as the English are formed.
            Assert.True(StepUntil(game, () => battle.Clashing, 3f));
            BattleUnit left = battle.VikingUnit(0), right = battle.VikingUnit(1);
            BattleUnit english = battle.EnglishUnits[0], beside = battle.EnglishUnits[1];

            // An Englishman down: the Vikings, winning, go forward on their own. Then four of them
            // fall to the English: the general bids the advancing units hold.
            foreach (Ally man in battle.EnglishInScene)
                if (man != battle.EnglishUnits.Leader(0) && battle.EnglishUnits.UnitOf(man.SlotLateral) == 0) { man.GetComponent<Health>().TakeDamage(1e6f); break; }
            Assert.True(StepUntil(game, () => left.Order == UnitOrder.Advance, 2f));
            // Fells two men from each company, alternating 0, 1, 0, 1 through felled % 2. Setting
            // i = -1 restarts the scan from the front after each blow, since InScene can shrink.
            // Leaders are skipped because a soldier's blow leaves them unhurt.
            for (int i = 0, felled = 0; felled < 4; i++)
                if (battle.InScene[i] != battle.Leader(battle.CompanyOf(i)) && battle.CompanyOf(i) == felled % 2) { battle.InScene[i].Unit.TakeSoldierBlow(1e6f); felled++; i = -1; }
            Assert.True(StepUntil(game, () => battle.VikingGeneral.Holds > 0, 1.5f));
            Assert.True(left.Order == UnitOrder.Hold && left.Commanded);

            // A unit low in heart, with its leader: the Viking general bids it rally.
            left.Morale = 0.52f;
            Assert.True(StepUntil(game, () => battle.VikingGeneral.Rallies > 0, 2f));
            Assert.Equal(UnitOrder.Rally, left.Order);

            // Shocked into a rout: the men run back, the banner falls back behind them, the
            // neighbours are shaken, the other side's general pushes.
            Transform banner = BannerOf("Ford Right Banner");
            float bannerZ = banner.position.z;
            right.Morale = 0.1f;
            english.Morale = 0.1f;
            Assert.True(StepUntil(game, () => right.Routed && english.Routed, 1.5f));
            // Two routs: the right Viking unit and the English one, none before them.
            Assert.Equal(2, battle.RoutsTotal);
            Assert.True(beside.Morale < 1f);
            Assert.True(battle.CountRouting() > 0);
            // Back from the wall is +z, since the points face south. The banner must have moved
            // more than 10 m that way.
            Assert.True(banner.position.z > bannerZ + 10f);
            Assert.True(StepUntil(game, () => battle.EnglishGeneral.Pushes > 0, 2f));

            // The English unit rallies after a while; its banner follows its leader.
            Assert.True(StepUntil(game, () => battle.RalliesTotal > 0 && !english.Routed, 3f));
            Ally leader = battle.EnglishUnits.Leader(1);
            GameObject flag = battle.EnglishBanner(1);
            Assert.True(flag.activeSelf);
            Assert.True(Vector3.Distance(flag.transform.position, leader.transform.position) < 2f);

            // Low in heart, short of a rout: the unit wavers, its men shaken, and rallies, whatever it was bidden.
            BattleUnit third = battle.EnglishUnits[2];
            third.Morale = 0.4f;
            Assert.True(StepUntil(game, () => third.Wavering, 1.5f));
            Assert.True(!third.Routed && third.Order == UnitOrder.Rally);
            Assert.Contains(battle.EnglishInScene, man => battle.EnglishUnits.UnitOf(man.SlotLateral) == 2 && man.InDisorder);
        }

        static Transform BannerOf(string name)
        {
            foreach (Flag flag in PlayerLoop.All<Flag>())
                if (flag.transform.parent.name == name) return flag.transform.parent;
            return null;
        }

        static bool Playing(string clip)
        {
            foreach (AudioSource source in PlayerLoop.All<AudioSource>())
                if (source.isPlaying && source.clip != null && source.clip.name.StartsWith(clip)) return true;
            return false;
        }

        /// <summary>
        /// A campSeconds of 600 keeps the player from counting as hanging back in the first case. A
        /// value of 0 makes him count at once, which the FlankOnPlayer asserts check.
        /// </summary>
        static Game FlankStage(float campSeconds) => Stage(a =>
        {
            a.Battle.raidSize = 0;
            a.Battle.englishCount = 15;
            a.Battle.autoClashAfter = 0.5f;
            a.VikingGeneral.thinkMin = a.VikingGeneral.thinkMax = 1f;
            a.VikingGeneral.flankEarliest = a.VikingGeneral.flankAfter = 0f;
            a.VikingGeneral.campSeconds = campSeconds;
            a.VikingGeneral.warnSeconds = 3f;
            a.VikingGeneral.marchTimeout = 2f;
        });

        [Fact]
        public void TheVikingFlank()
        {
            // One end of the English line the weaker: the flank goes round that side.
            Game game = FlankStage(600f);
            PointBattle battle = Battle();
            int shouts = 0;
            battle.FlankShouted += at => shouts++;
            Assert.True(StepUntil(game, () => battle.Clashing, 3f));
            BattleUnit first = battle.EnglishUnits[0], last = battle.EnglishUnits[battle.EnglishUnits.Count - 1];
            last.Morale = 0.3f;
            // The weaker end: the fewer men, times their heart.
            BattleUnit weak = first.Strength * first.Morale <= last.Strength * last.Morale ? first : last;
            Assert.True(StepUntil(game, () => battle.FlankPhase == FlankPlan.Phase.Warning, 2f));
            Assert.True(Playing("war horn"));
            Assert.False(battle.FlankOnPlayer);
            float side = 0f;
            // Adds up the weak unit's men's x offsets from the point. The sign tells which side of
            // the line they stand on, and the flank waypoint must lie on that same side.
            foreach (Ally man in battle.EnglishInScene)
                if (battle.EnglishUnits[battle.EnglishUnits.UnitOf(man.SlotLateral)] == weak) side += man.transform.position.x - battle.PointAt(0).x;
            Assert.Equal(Math.Sign(side), Math.Sign(battle.FlankWaypoint.x - battle.PointAt(0).x));

            Assert.True(StepUntil(game, () => battle.FlankLeftAt > 0f, 4f));
            // Exactly one shout, raised when the flank leaves.
            Assert.Equal(1, shouts);
            Assert.True(StepUntil(game, () => battle.FlankStruckAt > 0f, 4f));

            // The player hanging back unhurt: the flank comes for him.
            game = FlankStage(0f);
            battle = Battle();
            Assert.True(StepUntil(game, () => battle.FlankPhase == FlankPlan.Phase.Warning, 5f));
            Assert.True(battle.FlankOnPlayer);
            int unit = battle.FlankUnit;
            Assert.True(StepUntil(game, () => battle.FlankStruckAt > 0f, 7f));
            for (int i = 0; i < battle.InScene.Count; i++)
                if (battle.CompanyOf(i) == unit) Assert.False(battle.InScene[i].HoldsPost);
        }

        /// <summary>
        /// Half a second after the English form, the clash starts by itself, and with no raids only
        /// the two lines are in the field.
        /// </summary>
        static Game ClashStage(Action<Library> more = null) => Stage(a =>
        {
            a.Battle.raidSize = 0;
            a.Battle.englishCount = 15;
            a.Battle.autoClashAfter = 0.5f;
            more?.Invoke(a);
        });

        [Fact]
        public void TheBrawl()
        {
            // A leaderAhead of 0 keeps company 1's leader from blocking the way (compare
            // TheBlockedWay, where he does). meleeAfter is 1 s.
            Game game = ClashStage(a => { a.Battle.meleeAfter = 1f; a.Battle.points[0].companies[1].leaderAhead = 0f; });
            PointBattle battle = Battle();
            Assert.True(StepUntil(game, () => battle.Clashing, 3f));
            Assert.False(battle.WayBlocked);
            var posts = new System.Collections.Generic.Dictionary<Enemy, Vector3>();
            // Each man's post at the clash, for the check that more than half of them move over 3
            // m.
            foreach (Enemy man in battle.InScene) posts[man] = man.Post;
            // The two waits bracket meleeAfter, counted from the clash. At 0.9 s nobody is in
            // melee yet; at 1.2 s everyone is.
            game.Wait(0.9f);
            Assert.DoesNotContain(battle.EnglishInScene, man => man.InMelee);
            game.Wait(0.3f);
            Assert.All(battle.EnglishInScene, man => Assert.True(man.InMelee));
            int moved = 0;
            foreach (Enemy man in battle.InScene)
                if (Vector3.Distance(man.Post, posts[man]) > 3f) moved++;
            Assert.True(moved > battle.InScene.Count / 2);
        }

        /// <summary>
        /// The field is private. If it is renamed, this is null and GetValue throws a
        /// NullReferenceException.
        /// </summary>
        static readonly System.Reflection.FieldInfo allyTargeting = typeof(Ally).GetField("targeting", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

        [Fact]
        public void TheBlockedWay()
        {
            Game game = ClashStage(a => a.Battle.meleeAfter = 1f);
            PointBattle battle = Battle();
            Assert.True(StepUntil(game, () => battle.Clashing, 3f));
            Assert.True(battle.WayBlocked);
            Enemy blocker = battle.Leader(1);
            Vector3 front = battle.EnglishFront;
            // This wait is well past meleeAfter, yet the blocked way keeps the English out of
            // melee. Exactly atBlocker of them hunt the blocker.
            game.Wait(1.5f);
            int sent = 0;
            foreach (Ally man in battle.EnglishInScene)
                if (((Targeting)allyTargeting.GetValue(man)).Hunts(blocker.Unit)) sent++;
            Assert.Equal(battle.Data.atBlocker, sent);
            Assert.DoesNotContain(battle.EnglishInScene, man => man.InMelee);
            // Assert.Equal uses Vector3.Equals, an exact comparison, not the 1e-5 tolerance of ==.
            // The front must not have moved at all. By the same rule, any change at all satisfies
            // NotEqual below.
            Assert.Equal(front, battle.EnglishFront);

            Kill(blocker);
            game.Step();
            Assert.False(battle.WayBlocked);
            Assert.NotEqual(front, battle.EnglishFront);
            game.Wait(0.2f);
            Assert.Contains(battle.EnglishInScene, man => man.InMelee);
        }

        [Fact]
        public void LeadersAndBrokenPoints()
        {
            // With autoClashAfter at 0 the clash starts at once. The single Step brings the
            // leaders into the scene.
            Game game = ClashStage(a => a.Battle.autoClashAfter = 0f);
            PointBattle battle = Battle();
            game.Step();
            Enemy ivar = battle.Leader(0), bjorn = battle.Leader(1);

            // A soldier's blow does nothing to a leader: he is left to the player.
            bjorn.Unit.TakeSoldierBlow(1e6f);
            Assert.Equal(bjorn.Health.Max, bjorn.Health.Current);
            Assert.DoesNotContain("HUD/bossName", game.Screen());

            // Hurt by the player, far off: the bar follows him.
            bjorn.Health.TakeDamage(10f);
            // The boss bar needs a few frames to show the hurt leader; 0.3 s is enough.
            game.Wait(0.3f);
            Assert.Contains("HUD/bossName: BJORN IRONSIDE", game.Screen());

            Kill(bjorn);
            game.Step();
            Assert.Contains("HUD/newsLabel: BJORN IRONSIDE SLAIN", game.Screen());
            Assert.False(battle.PointIsBroken(0));
            ivar.Health.TakeDamage(10f);
            game.Wait(0.3f);
            Assert.Contains("HUD/bossName: IVAR THE BONELESS", game.Screen());

            // The last leader down: the point is broken, and its men with it.
            Kill(ivar);
            game.Step();
            Assert.True(battle.PointIsBroken(0));
            Assert.Contains("HUD/newsLabel: THE FORD BROKEN", game.Screen());
            Assert.DoesNotContain("HUD/bossName", game.Screen());
            Assert.All(battle.InScene, man => Assert.True(man.Demoralized));
        }

        [Fact]
        public void Relief()
        {
            Game game = ClashStage(a =>
            {
                // With zero delays the relief marks at once and again right after each one ends.
                // The two-second window lets a miss happen inside the 3 s wait below.
                a.Relief.earliest = a.Relief.markAt = a.Relief.cooldown = 0f;
                a.Relief.helpKills = 3;
                a.Relief.windowSeconds = 2f;
                a.Relief.maxMarks = 3;
            });
            PointBattle battle = Battle();
            Assert.True(StepUntil(game, () => battle.ReliefActive, 3f));
            Assert.Contains("HUD/reliefLabel", game.Screen());
            int target = battle.ReliefTarget, presser = battle.ReliefPresser;
            float offset = battle.EnglishUnits[target].Offset;

            // The player kills the pressing company's men: the English are relieved and surge on.
            for (int killed = 0; killed < 3; killed++)
                for (int i = 0; i < battle.InScene.Count; i++)
                    if (battle.CompanyOf(i) == presser && battle.InScene[i] != battle.Leader(presser)) { Kill(battle.InScene[i]); break; }
            game.Step();
            Assert.Equal(ReliefObjective.Phase.Helped, battle.ReliefPhase);
            Assert.Contains("HUD/newsLabel: ENGLISH RELIEVED", game.Screen());
            Assert.DoesNotContain("HUD/reliefLabel", game.Screen());
            Assert.True(battle.EnglishUnits[target].Offset > offset);

            // Marked again and left alone: the relief is missed.
            Assert.True(StepUntil(game, () => battle.ReliefActive, 2f));
            Assert.True(StepUntil(game, () => battle.ReliefMissedAt > 0f, 3f));
            Assert.False(battle.ReliefActive);

            // Marked once more, and the pressing company, shaken, blasted by a grenade that kills
            // nobody: it wavers, and that relieves the English too.
            Assert.True(StepUntil(game, () => battle.ReliefActive, 2f));
            BattleUnit pressing = battle.VikingUnit(battle.ReliefPresser);
            pressing.Morale = 0.6f;
            // With maxDamage at 0 the blast kills nobody, so ReliefKills of 0 shows the wavering
            // alone brought the help.
            game.Assets.Grenades.maxDamage = 0f;
            // Blast is private and is called by reflection with the relief's spot.
            blast.Invoke(One<PlayerGrenades>(), new object[] { battle.ReliefAt });
            Assert.True(StepUntil(game, () => battle.ReliefPhase == ReliefObjective.Phase.Helped, 1.5f));
            Assert.True(pressing.Wavering && battle.ReliefKills == 0);
        }

        static readonly System.Reflection.MethodInfo blast = typeof(PlayerGrenades).GetMethod("Blast", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

        [Fact]
        public void GroundTaken()
        {
            // The English past the wall with the Vikings wavering: they give the ground up.
            Action<Library> ground = a =>
            {
                a.Morale.vikingsStand = false;
                a.Morale.withdrawTimeout = 1f;
                a.Relief.groundHold = 0.5f;
                // An earliest of 600 s keeps the relief from marking during the test.
                a.Relief.earliest = 600f;
            };
            Game game = ClashStage(ground);
            PointBattle battle = Battle();
            Assert.True(StepUntil(game, () => battle.Clashing, 3f));
            battle.VikingUnit(0).Morale = battle.VikingUnit(1).Morale = 0.4f;
            for (int i = 0; i < 3; i++)
                battle.EnglishInScene[i].GetComponent<UnityEngine.AI.NavMeshAgent>().Warp(Ahead(battle, 0, -15f) + Vector3.right * (i * 2f));
            Assert.True(StepUntil(game, () => battle.GroundTakenAt > 0f, 3f));
            Assert.False(battle.GaveUpByFallback);
            Assert.All(battle.InScene, man => Assert.True(man.Withdrawing));
            Assert.True(StepUntil(game, () => battle.CurrentPoint == 1, 3f));
            Assert.Contains("HUD/noticeLabel: The Ford CAPTURED", game.Screen());

            // Nothing gained for long: the fallback breaks the weakest unit, and it goes.
            game = ClashStage(a => { ground(a); a.Relief.fallbackSeconds = 1f; });
            battle = Battle();
            Assert.True(StepUntil(game, () => battle.Clashing, 3f));
            // The boss's company (1) is kept even when it is the weaker.
            battle.VikingUnit(1).Morale = 0.9f;
            Assert.True(StepUntil(game, () => battle.GaveUpByFallback, 3f));
            // The fallback breaks the unit by setting its morale to exactly 0.
            Assert.Equal(0f, battle.VikingUnit(0).Morale);
            Assert.True(StepUntil(game, () => battle.VikingUnit(0).Routed, 1.5f));
            Assert.False(battle.VikingUnit(1).Routed);
            Assert.True(StepUntil(game, () => battle.Withdrawing > 0, 2f));
        }

        [Fact]
        public void TheFrontFalters()
        {
            // Keeps the relief out, so only the volley kills count.
            Game game = ClashStage(a => a.Relief.earliest = 600f);
            PointBattle battle = Battle();
            Assert.True(StepUntil(game, () => battle.Clashing, 3f));
            // volleyKills kills in company 0, leader spared, make that company falter.
            for (int killed = 0; killed < battle.Data.relief.volleyKills; killed++)
                for (int i = 0; i < battle.InScene.Count; i++)
                    if (battle.CompanyOf(i) == 0 && battle.InScene[i] != battle.Leader(0)) { Kill(battle.InScene[i]); break; }
            Assert.Equal(0, battle.FalterCompany);
            Assert.True(battle.VikingUnit(0).InDisorder && battle.VikingUnit(1).InDisorder);
            game.Wait(1.1f);
            Assert.Equal(UnitOrder.Hold, battle.VikingUnit(0).Order);
            Assert.True(battle.VikingUnit(1).Commanded);
        }

        [Fact]
        public void HillThrowers()
        {
            Game game = ClashStage(a =>
            {
                a.HillThrowers.marchTimeout = 1f;
                a.HillThrowers.firstVolleyDelay = 0.2f;
                a.HillThrowers.volleyGap = 1f;
                a.HillThrowers.windUp = 0.5f;
            });
            PointBattle battle = Battle();
            Assert.True(StepUntil(game, () => battle.Clashing, 3f));
            // One more step for the squad to take its posts on the hill.
            game.Step();
            HillThrowers squad = battle.Throwers;
            Vector3 hill = squad.Hill;
            Assert.All(squad.Men, man => Assert.True(Vector3.Distance(man.Post, hill) < 8f));

            // The player out of reach: the volley is warned, and lobbed at the rearmost Englishman.
            Assert.True(StepUntil(game, () => battle.VolleyWarnedAt > 0f, 3f));
            Assert.True(Playing("battle cry"));
            Assert.False(squad.AtPlayer);
            Assert.True(StepUntil(game, () => squad.AxesThrown > 0, 2f));

            // The player in sight of the hill: the next volley is his.
            Teleport(hill + new Vector3(-25f, 0f, -10f));
            float warned = battle.VolleyWarnedAt;
            Assert.True(StepUntil(game, () => battle.VolleyWarnedAt > warned, 3f));
            Assert.True(squad.AtPlayer);
        }

        [Fact]
        public void Raids()
        {
            Game game = Stage(a =>
            {
                a.Battle.englishCount = 15;
                a.Battle.autoClashAfter = 0.5f;
                // Waves come from the start and every half second, so at least 16 raiders and two
                // heavies land within 2 s.
                a.Battle.raidFirstAfter = 0f;
                a.Battle.raidEvery = 0.5f;
                a.RaidThrow.share = 1f;
                a.RaidThrow.aimError = 1.2f;
            });
            PointBattle battle = Battle();
            int heavies = 0, struck = 0, passed = 0;
            battle.HeavyCame += at => heavies++;
            battle.PlayerStruck += at => struck++;
            battle.ThrowPassed += at => passed++;
            // 45 m behind point 1, out of the raiders' reach at first.
            Teleport(Ahead(battle, 1, -45f));
            Assert.True(StepUntil(game, () => battle.Clashing, 3f));
            // Waves land while the lines clash, each with a heavy.
            Assert.True(StepUntil(game, () => battle.RaidSent >= 16 && heavies >= 2, 2f));
            Assert.Contains(battle.InScene, man => man.Data == battle.Data.raidHeavy);

            // The player comes within a throw of them: their axes hit him, and fly past him.
            Teleport(Ahead(battle, 1, -28f));
            Assert.True(StepUntil(game, () => struck > 0 && passed > 0, 8f));
            // Each hit the raiders count has raised PlayerStruck once.
            Assert.Equal(battle.Raiders.Hits, struck);
            Assert.True(battle.PlayerDamage > 0f);
        }

        /// <summary>
        /// Counts living Englishmen outside the battle line: the village's men.
        /// </summary>
        static int VillageEnglish(PointBattle battle)
        {
            int count = 0;
            foreach (Ally man in PlayerLoop.All<Ally>())
                if (!man.GetComponent<Health>().IsDead && !((System.Collections.Generic.ICollection<Ally>)battle.EnglishInScene).Contains(man)) count++;
            return count;
        }

        [Fact]
        public void TheVillage()
        {
            // Keeps raids off, so the village's men are the only others in the field.
            Game game = Stage(a => { a.Battle.englishCount = 15; a.Battle.autoClashAfter = 0.5f; a.Battle.raidFirstAfter = 600f; });
            PointBattle battle = Battle();
            // Beside the village, looking north: its gates are out of sight.
            Teleport(new Vector3(200f, 0f, 130f));
            Assert.True(StepUntil(game, () => battle.Clashing, 3f));
            // The garrison comes out at the gates, then the looters, who hold the village.
            Assert.True(StepUntil(game, () => VillageEnglish(battle) >= battle.Data.village.garrisonMin, 3f));
            Assert.True(StepUntil(game, () => Looters(battle).Count > 0, 4f));
            Assert.All(Looters(battle), man => Assert.True(man.HoldsPost && man.Demoralized));

            // The player walks in: the hunt is on.
            Teleport(StageScene.VillageAt);
            // Gives the looters time to see the player walk in.
            game.Wait(0.6f);
            Assert.All(Looters(battle), man => Assert.False(man.HoldsPost));
        }

        static System.Collections.Generic.List<Enemy> Looters(PointBattle battle)
        {
            var looters = new System.Collections.Generic.List<Enemy>();
            foreach (Enemy man in battle.InScene) if (man.Unit.Village) looters.Add(man);
            return looters;
        }

        [Fact]
        public void APointIsTakenAndTheNextOpens()
        {
            Game game = Stage(a => { a.Battle.raidSize = 0; a.Battle.englishCount = 15; a.Battle.autoClashAfter = 2f; });
            PointBattle battle = Battle();
            // A single step brings the first point's men into the scene.
            game.Step();
            Assert.Equal(battle.Total, battle.InScene.Count);
            Assert.True(battle.Holding);
            Assert.True(StepUntil(game, () => battle.EnglishInScene.Count > 0, 2f));

            // The timer: the clash starts a while after the English are formed.
            Assert.True(StepUntil(game, () => battle.Clashing, 6f));
            KillDownTo(game, battle, battle.Data.lastStand);
            Assert.True(battle.LastStand);
            KillDownTo(game, battle, 0);
            Assert.Equal(1, battle.CurrentPoint);
            Assert.Contains("HUD/noticeLabel: The Ford CAPTURED", game.Screen());
            Assert.True(battle.Holding);

            // The men of the next point, in the player's sight, wait; they come up when he looks away.
            game.Wait(1f);
            Assert.Empty(battle.InScene);
            // Turns the view up to 20 times, until the camera faces within 60° of -z (forward.z at
            // most -0.5).
            for (int i = 0; i < 20 && Camera.main.transform.forward.z > -0.5f; i++) game.Run("look 200 0");
            Assert.True(StepUntil(game, () => battle.InScene.Count == battle.Total, 2f));

            // A Viking hurt: the clash starts at once.
            battle.InScene[0].Health.TakeDamage(1f);
            game.Step();
            Assert.True(battle.Clashing);
            KillDownTo(game, battle, 0);
            // One more step for the battle to move on to the next point.
            game.Step();
            Assert.Equal(2, battle.CurrentPoint);

            // The last point cleared: the stage is won.
            Assert.True(StepUntil(game, () => battle.InScene.Count == battle.Total, 3f));
            battle.InScene[0].Health.TakeDamage(1f);
            KillDownTo(game, battle, 0);
            game.Step();
            GameManager manager = null;
            // Takes the last GameManager found; the test expects one.
            foreach (GameManager m in PlayerLoop.All<GameManager>()) manager = m;
            Assert.True(manager.IsOver && manager.Won);
        }
    }
}
