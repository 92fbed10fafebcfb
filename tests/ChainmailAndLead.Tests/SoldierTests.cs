using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ChainmailAndLead;
using ChainmailAndLead.Host;
using UnityEngine;
using Xunit;

namespace ChainmailAndLead.Tests
{
    // The soldiers, their sound and the world's dressing, played through the host's scenes.
    public class SoldierTests
    {
        /// <summary>
        /// Each test boots with its own save file in the temp folder, so no run reads another's.
        /// </summary>
        static Game Fresh()
        {
            PlayerLoop.DestroyAll();
            var game = new Game(new StringWriter());
            game.Boot(Path.Combine(Path.GetTempPath(), "soldier-test-" + Guid.NewGuid().ToString("N") + ".json"));
            UnityEngine.Random.InitState(1066); // the same run each time
            return game;
        }

        static T One<T>() where T : Component => PlayerLoop.All<T>().First();

        static List<Enemy> Standing() => PlayerLoop.All<Enemy>().Where(e => !e.Health.IsDead).ToList();

        /// <summary>
        /// Fails with the command as its message if the game refuses it.
        /// </summary>
        static void Run(Game game, string command) => Assert.True(game.Run(command), command);

        // The feel lab with a row of five spearmen: they close on the player, spread round him,
        // only the player's three attack slots strike, and a shot that leaves one standing
        // staggers him.
        [Fact]
        public void VikingsCloseEncircleStrikeWithinSlotsAndStaggerWhenHit()
        {
            Game game = Fresh();
            // Both kinds are spearmen, so the row is all one kind.
            game.Assets.Shieldman = game.Assets.Spearman;
            // Light blows: the player takes harm but lives through the test.
            game.Assets.Spearman.attackDamage = 2f;
            game.Load(FeelLabScene.Name);
            Wiring.Set(One<FeelLab>(), "count", 5);
            game.Wait(9f);

            Vector3 player = One<PlayerController>().transform.position;
            List<Enemy> men = Standing();
            Assert.Equal(5, men.Count);
            Assert.All(men, m => Assert.True(Vector3.Distance(m.transform.position, player) < 8f));
            // Bearings round the player in degrees, from +z towards +x.
            var bearings = men.Select(m => Mathf.Atan2(m.transform.position.x - player.x, m.transform.position.z - player.z) * Mathf.Rad2Deg).OrderBy(b => b).ToList();
            Assert.True(bearings.Last() - bearings.First() > 90f, "spread round him");
            // Five men close, but only three hold a slot.
            int striking = men.Count(m => Wiring.Get<Targeting>(m, "targeting").HoldsSlot);
            Assert.Equal(3, striking);
            Assert.True(One<PlayerController>().GetComponent<Health>().Current < 100f);

            var staggered = new List<Enemy>();
            // Hooked before the shot so the one staggered man is caught.
            foreach (Enemy m in men) m.Staggered += () => staggered.Add(m);
            Run(game, "aim Viking Spearman");
            Run(game, "press Player/Attack");
            game.Wait(0.5f);
            Assert.Single(staggered);
            Assert.False(staggered[0].Health.IsDead);
        }

        // The feel lab keeps its row: a man killed is replaced, once his body has sunk away.
        [Fact]
        public void FeelLabBringsUpAReplacementAfterADeath()
        {
            Game game = Fresh();
            game.Load(FeelLabScene.Name);
            game.Wait(1f);
            List<Enemy> men = Standing();
            // The lab's own row is three.
            Assert.Equal(3, men.Count);
            Enemy dead = men[0];
            dead.Health.TakeDamage(10000f);
            game.Wait(2.5f);
            // The dead man is no longer standing but still in the scene.
            Assert.Equal(2, Standing().Count);
            Assert.True(dead.Sinking, "the body sinks to make room");
            game.Wait(3f);
            Assert.Equal(3, Standing().Count);
            // Three in all: the replacement adds no fourth body.
            Assert.Equal(3, PlayerLoop.All<Enemy>().Count());
        }

        // The point battle at the ford, with no leader ahead to block the way and the English
        // given out: they walk up to their places, pair with a Viking or back the man in front,
        // go to the brawl's spots, and break and fall back.
        [Fact]
        public void EnglishWalkUpPairOrBackGoToMeleeSpotsAndRout()
        {
            Game game = Fresh();
            // No leader ahead to block the way; melee and restlessness come early, and blows are
            // heavy enough to break a side.
            game.Assets.Battle.points[0].companies[1].leaderAhead = 0f;
            game.Assets.Battle.meleeAfter = 10f;
            game.Assets.Spearman.attackDamage = game.Assets.Shieldman.attackDamage = 60f;
            game.Assets.Spearman.restlessAfter = game.Assets.Shieldman.restlessAfter = 2f;
            game.Load(StageScene.Name);
            PointBattle battle = One<PointBattle>();
            GameObject ring = One<ReliefMarker>().transform.Find("ReliefRing").gameObject;
            game.Wait(1f);
            float startZ = battle.EnglishInScene.Average(a => a.transform.position.z);
            bool paired = false, backed = false, melee = false, routed = false, restless = false, gaveUp = false, marked = false;
            // Stops once paired, backed, melee, routed and marked have all been seen; restless and
            // gaveUp only gather while it runs.
            for (int i = 0; i < 60 && !(paired && backed && melee && routed && marked); i++)
            {
                game.Wait(1f);
                foreach (Ally a in battle.EnglishInScene)
                {
                    var t = Wiring.Get<Targeting>(a, "targeting");
                    paired |= t.Paired;
                    backed |= t.Backing != null;
                    melee |= a.InMelee;
                    routed |= a.Routing;
                }
                restless |= battle.InScene.Any(e => Wiring.Get<EnemyBrain>(e, "brain").Restless);
                // A non-null shunned marks a Viking who gave up his pairing.
                gaveUp |= battle.InScene.Any(e => Wiring.Get<Combatant>(Wiring.Get<Targeting>(e, "targeting"), "shunned") != null);
                marked |= ring.activeSelf;
            }
            Assert.True(battle.EnglishInScene.Average(a => a.transform.position.z) > startZ + 20f, "walked up to their places");
            Assert.True(paired && backed, "paired with a foe and backed the front man");
            Assert.True(melee, "went to the brawl's spots");
            Assert.True(routed, "broke and fell back");
            // The Vikings standing at their posts before the charge grew restless.
            Assert.True(restless, "Vikings went restless");
            Assert.True(gaveUp, "a Viking stuck in his pairing gave it up");
            // The same battle raised the clash's dust and the relief ring.
            Assert.True(Wiring.Get<ParticleSystem>(One<BattleDust>(), "puffs").emitted > 0, "battle dust");
            Assert.True(marked, "the relief ring");
        }

        static void Teleport(Vector3 at)
        {
            Transform player = One<PlayerController>().transform;
            // Set on the ground at that spot.
            at.y = StageScene.HeightAt(at.x, at.z, true);
            player.position = at;
        }

        static Enemy Dead() => PlayerLoop.All<Enemy>().First(e => e.Health.IsDead);

        // A spearman shot dead from in front falls forward through SoldierAnimation, his fall's
        // lift raises the model, the body lies and then sinks, and the man comes back from the
        // pool on his feet, whole, with the model set down.
        [Fact]
        public void DeadFallLiftLieSinkAndComeBackClean()
        {
            Game game = Fresh();
            game.Assets.Shieldman = game.Assets.Spearman;
            game.Assets.Spearman.maxHealth = 40f;
            string[] deaths = new[] { DeathPoses.FrontState, DeathPoses.BackState, DeathPoses.LeftState, DeathPoses.RightState,
                DeathPoses.HeadFrontState, DeathPoses.HeadBackState, DeathPoses.RunningState }.Concat(DeathPoses.RandomStates).ToArray();
            // Every avatar and every death state lift 0.3 m, so whichever fall plays, the lift is
            // 0.3.
            game.Assets.DeathLifts.lifts = game.Assets.SoldierAvatars.SelectMany(a =>
                deaths.Select(d => new DeathLiftData.Lift { avatar = a, state = d, metres = 0.3f })).ToArray();
            game.Load(FeelLabScene.Name);
            game.Wait(2f);
            Run(game, "hold Player/Aim 1 0");
            game.Wait(0.5f);
            // At most ten shots, stopping at the first death.
            for (int shot = 0; shot < 10 && !PlayerLoop.All<Enemy>().Any(e => e.Health.IsDead); shot++)
            {
                Run(game, "aim Viking Spearman");
                Run(game, "press Player/Attack");
                game.Wait(0.2f);
            }
            game.Wait(0.3f);

            Enemy man = Dead();
            Animator body = man.GetComponentInChildren<Animator>();
            int state = body.GetCurrentAnimatorStateInfo(0).shortNameHash;
            Assert.Contains(state, deaths.Select(Animator.StringToHash));
            // The fall's clip drives DeathLift; the stand-in plays no clips, so it is set here.
            body.SetFloat(DeathLift.ParameterId, 1f);
            game.Step();
            // DeathLift at 1 raises the model the full 0.3 m.
            Assert.Equal(0.3f, body.transform.localPosition.y, 3);
            Assert.False(man.Sinking);

            // Two more seconds and the body sinks; three after that he is back.
            game.Wait(2f);
            Assert.True(man.Sinking);
            game.Wait(3f);
            Assert.False(man.Health.IsDead);
            // Back at his full 40.
            Assert.Equal(40f, man.Health.Current);
            Assert.Equal(Animator.StringToHash("Locomotion"), body.GetCurrentAnimatorStateInfo(0).shortNameHash);
            Assert.Equal(0f, body.transform.localPosition.y, 3);
            Assert.All(man.GetComponentsInChildren<Collider>(), c => Assert.True(c.enabled));

            // At the ford every man falls at once: the Vikings, under their yard's cap, all lie;
            // of the English, 32 lie (PointBattle's yard) and the oldest beyond that sink.
            game.Load(StageScene.Name);
            game.Wait(0.5f);
            PointBattle battle = One<PointBattle>();
            List<Enemy> vikings = battle.InScene.ToList();
            List<Ally> english = battle.EnglishInScene.ToList();
            // Everyone falls in the same frame, so one step shows who lies and who sinks.
            foreach (Enemy v in vikings) v.Health.TakeDamage(100000f);
            foreach (Ally a in english) a.GetComponent<Health>().TakeDamage(100000f);
            game.Step();
            Assert.All(vikings, v => Assert.True(v.Health.IsDead && !v.Sinking));
            Assert.Equal(english.Count - 32, english.Count(a => a.Sinking));
        }

        // Axe throwers at the raiders' camp throw at a player in sight; a guard of the longship
        // camp holds his place and throws at a player who shoots him through his armour.
        [Fact]
        public void ThrowersThrowAndGuardsHoldAndAnswerAShot()
        {
            Game game = Fresh();
            game.Load(StageScene.Name);
            Teleport(new Vector3(60f, 0f, 85f));
            var thrown = new HashSet<string>();
            // Up to 600 steps for the first axe.
            for (int i = 0; i < 600 && thrown.Count == 0; i++)
            {
                game.Step();
                foreach (EnemyProjectile axe in PlayerLoop.All<EnemyProjectile>()) thrown.Add(axe.name);
            }
            Assert.NotEmpty(thrown);

            Teleport(new Vector3(50f, 0f, 255f));
            game.Wait(2f);
            Enemy guard = PlayerLoop.All<Enemy>().First(e => e.Data == game.Assets.Guard);
            // Alone he has stepped forward his full step; pressed by three English he gives ground.
            GuardBrain post = Wiring.Get<GuardBrain>(guard, "guard");
            // With no one near, the offset is the full guard step.
            Assert.Equal(game.Assets.Guard.guardStep, post.Offset);
            List<Ally> three = One<PointBattle>().EnglishInScene.Take(3).ToList();
            List<Vector3> homes = three.Select(a => a.transform.position).ToList();
            for (int i = 0; i < 60 && post.Offset >= game.Assets.Guard.guardStep; i++)
            {
                // Warped every 0.1 s so their own paths cannot carry them off him; up to 60 tries.
                for (int j = 0; j < 3; j++) three[j].GetComponent<UnityEngine.AI.NavMeshAgent>().Warp(guard.transform.position + new Vector3(j - 1f, 0f, 1.5f));
                game.Wait(0.1f);
            }
            Assert.True(post.Offset < game.Assets.Guard.guardStep, "stepped back when pressed");
            // Sent home before the shot so only the player provokes him.
            for (int j = 0; j < 3; j++) three[j].GetComponent<UnityEngine.AI.NavMeshAgent>().Warp(homes[j]);
            game.Wait(0.5f);

            Vector3 spot = guard.transform.position;
            int before = PlayerLoop.All<EnemyProjectile>().Count();
            Run(game, "aim Viking Guard");
            Run(game, "press Player/Attack");
            bool answered = false;
            for (int i = 0; i < 300 && !answered; i++)
            {
                game.Step();
                answered = PlayerLoop.All<EnemyProjectile>().Any();
            }
            Assert.True(answered, "a guard threw back");
            // Half a metre of slack past his step.
            Assert.True(Vector3.Distance(guard.transform.position, spot) <= game.Assets.Guard.guardStep + 0.5f, "held his place");
        }

        // Sound: the player's gun fires its shot and tail on the voices PlayerFeedback keeps, a
        // reload and a hurt sound on his own source; the voice bank cries a man's death and
        // sounds the charge's crowd.
        [Fact]
        public void ShotsReloadsHurtDeathCriesAndTheChargeAreHeard()
        {
            Game game = Fresh();
            game.Load(StageScene.Name);
            game.Wait(0.5f);
            GameObject player = One<PlayerController>().gameObject;
            Run(game, "press Player/Attack");
            game.Wait(0.3f);
            AudioSource[] sources = player.GetComponentsInChildren<AudioSource>();
            Assert.Contains(sources, s => s.isPlaying && s.clip != null && s.clip.name.StartsWith("carbine shot"));
            Assert.Contains(sources, s => s.isPlaying && s.clip != null && s.clip.name.StartsWith("carbine tail"));
            AudioSource own = player.transform.Find("Player Audio").GetComponent<AudioSource>();
            // Quiet before the roll, so the roll's sound is its own.
            game.Wait(1f);
            Assert.False(own.isPlaying);
            Run(game, "press Player/Dodge");
            Assert.True(own.isPlaying, "roll");
            game.Wait(1f);
            Run(game, "press Player/Reload");
            Assert.True(own.isPlaying, "reload");
            game.Wait(2.5f);
            player.GetComponent<Health>().TakeDamage(5f);
            Assert.True(own.isPlaying, "hurt");

            // Up to the ford, within earshot: ten men fall at once, and no more cry than the limit.
            Teleport(StageScene.PointAnchors[0] + new Vector3(0f, 0f, -25f));
            game.Wait(0.5f);
            VoiceBank bank = One<VoiceBank>();
            PointBattle battle = One<PointBattle>();
            // A shot that lands is confirmed on his own source.
            bool confirmed = false;
            // The handler reads the source at the moment the shot lands.
            player.GetComponent<PlayerWeapon>().Hit += c => confirmed |= own.isPlaying;
            Run(game, "hold Player/Aim 1 0");
            game.Wait(0.5f);
            // Aiming makes no sound on his source.
            Assert.False(own.isPlaying);
            Run(game, "aim Viking Spearman");
            Run(game, "press Player/Attack");
            game.Wait(0.3f);
            Run(game, "hold Player/Aim 0 0");
            Assert.True(confirmed, "hit confirm");
            foreach (Enemy man in battle.InScene.Take(10).ToList()) man.Health.TakeDamage(10000f);
            game.Step();
            Assert.Contains(bank.GetComponentsInChildren<AudioSource>(), s => s.isPlaying && s.clip != null && s.clip.name.StartsWith("death cry"));
            Assert.InRange(bank.PeakInWindow, 1, 3); // VoiceBank.startsPerWindow
            // Ten deaths against at most three starts means some were turned away.
            Assert.True(bank.Refused > 0);

            bool charge = false;
            for (int i = 0; i < 40 * 60 && !charge; i++)
            {
                game.Step();
                // The charge plays on the bank's Crowd child.
                charge = bank.transform.Find("Crowd").GetComponent<AudioSource>() is AudioSource crowd && crowd.isPlaying && crowd.clip.name.StartsWith("charge crowd");
            }
            Assert.True(charge, "the charge's crowd");

            // The hill throwers' volley is cried at the hill (their march cut short here).
            bool Heard(Vector3 at, string clip) => bank.GetComponentsInChildren<AudioSource>().Any(s => s.isPlaying && s.transform.position == at && s.clip.name.StartsWith(clip));
            bool cried = false;
            // Hooked before the player goes to the hill.
            battle.VolleyWarned += at => cried |= Heard(at, "battle cry");
            game.Assets.HillThrowers.marchTimeout = 0f;
            Teleport(Wiring.Get<Vector3>(battle.Throwers, "hill") + new Vector3(-25f, 0f, -5f));
            for (int i = 0; i < 5 * 60 && !cried; i++) game.Step();
            Assert.True(cried, "the volley cry");

            // A leader slain blows the news horn at the listener; the point broken, a horn and a shout there.
            Transform horn = bank.transform.Find("Horn");
            game.Wait(3f);
            battle.Leader(0).Health.TakeDamage(100000f);
            game.Step();
            // The news horn plays at the main camera.
            Assert.True(horn.GetComponent<AudioSource>().isPlaying && horn.position == Camera.main.transform.position, "the news horn");
            bool broken = false;
            // Plain assignment: the last time the point breaks decides.
            battle.PointBroken += at => broken = Heard(at, "war horn") && Heard(at, "battle cry");
            game.Wait(1f);
            battle.Leader(1).Health.TakeDamage(100000f);
            game.Step();
            Assert.True(broken, "a horn and a shout where the point broke");
        }

        // The world's dressing: the far crowds show at the start and give way to the near ones
        // at the last zone, the backdrop stays under the player, and every man wears one body.
        [Fact]
        public void CrowdsSwitchByZoneBackdropFollowsAndEachManWearsOneBody()
        {
            Game game = Fresh();
            game.Load(StageScene.Name);
            game.Wait(1f);
            // crowds[0] is the far crowd, crowds[1] the near one.
            var crowds = Wiring.Get<StageZones.CrowdPhase[]>(One<StageZones>(), "crowds");
            GameObject far = crowds[0].crowd, near = crowds[1].crowd;
            Assert.True(far.activeSelf);
            Assert.False(near.activeSelf);

            Teleport(StageScene.PointAnchors[2] + new Vector3(0f, 0f, -20f));
            game.Wait(0.5f);
            Assert.False(far.activeSelf);
            Assert.True(near.activeSelf);
            Vector3 player = One<PlayerController>().transform.position;
            Transform backdrop = One<Backdrop>().transform;
            // Only x and z follow the player; height is not checked.
            Assert.Equal(player.x, backdrop.position.x, 2);
            Assert.Equal(player.z, backdrop.position.z, 2);

            var men = PlayerLoop.All<Enemy>().Cast<Component>().Concat(PlayerLoop.All<Ally>()).ToList();
            Assert.NotEmpty(men);
            Assert.All(men, m => Assert.Single(m.GetComponentsInChildren<Animator>()));
            // A 10 x 4 grid has (10 + 1) x (4 + 1) = 55 vertices.
            Assert.All(PlayerLoop.All<Flag>(), f => Assert.Equal(55, f.GetComponent<MeshFilter>().sharedMesh.vertices.Length)); // 10 x 4 cells
        }
    }
}
