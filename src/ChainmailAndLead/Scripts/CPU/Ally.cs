using UnityEngine;
using UnityEngine.AI;

namespace ChainmailAndLead
{
	// One man standing with the player. He walks to his place in the block,
	// runs at the Viking nearest him when one is close enough, fights until
	// that one falls, and so finds the next on his own - the way a man does,
	// by what is nearest, not by numbers.
	[RequireComponent(typeof(NavMeshAgent), typeof(Health))]
	public class Ally : MonoBehaviour, ISoldierBody
	{
		/// <summary>
		/// Time between new paths. Spawn starts each man at a random point within it, so a crowd
		/// does not all ask for paths on the same frame.
		/// </summary>
		const float repathInterval = 0.25f;
		// How long before the blow lands the swing is announced
		// (SwingStarted).
		const float swingLead = 0.4f;
		const float standingSpeed = 1f;
		// How far the spot behind the front man has to move before he is
		// sent there again.
		const float rearRepathDistance = 0.75f;
		// Within this of the spot behind the front man he turns to face the
		// foe that man is fighting.
		const float faceWithin = 2.5f;
		// Stopping distance while standing behind the front man.
		const float rearStoppingDistance = 0.3f;
		// While regrouping, this close to the melee spot counts as there.
		const float regroupArrived = 4f;

		NavMeshAgent agent;
		Health health;
		AllyBrain brain;
		DisorderState disorder;
		Vector2 mill;
		AllyData data;
		PointBattle battle;
		Collider[] colliders;
		Combatant self;
		Targeting targeting;

		// Where his place is, beside and behind the player, relative to
		// whichever way he happens to be walking this frame.
		float slotLateral;
		// How deep his place is; pulled back to the ground held once a fight
		// he was in ends (KeepGround).
		float slotDepth;

		Vector3 lastSlot;
		float repathTimer;
		CorpseClock corpse;
		float lyingY; // where his feet rest; the clock sinks from here
		public bool Sinking => dying && corpse.Sinking;

		// Starts the body sinking into the ground at once.
		public void Sink() { if (dying) corpse.SinkNow(); }

		// Raised when he dies.
		public event System.Action Killed;
		// Raised once per swing, swingLead before the blow lands.
		public event System.Action SwingStarted;

		float speed;
		float stopping;
		bool routing;
		float routBack;
		float routSpeed;
		// He stops fighting and goes back through the line behind him.
		bool fallingBack;
		// Put in no ranks at all (PointBattle.Melee): he goes to his spot
		// rather than to a place in the block.
		bool melee;
		Vector3 meleeSpot;
		// How far out he may reach for a foe while holding in melee; zero
		// is no limit.
		float meleeReach;
		// Rolled once per man at spawn (DriftRoll).
		float driftRoll;
		// Whether he was paired off or backing a man last frame
		// (KeepGround).
		bool inFight;
		// Whether this blow's swing has already been announced. Cleared when
		// he is not winding up.
		bool swingStarted;
		float regroupUntil;

		bool dying;

		public AllyData Data => data;

		public bool InMelee => melee;

		public Vector3 MeleeSpot => meleeSpot;

		public float SlotLateral => slotLateral;

		// Whether he is going back because the line behind gave way
		// (PointBattle.FallBackThrough).
		public bool Routing => routing;

		public bool InDisorder => disorder.Active;

		// Marks him as one of the village's own (Combatant.Village).
		public bool Village { set => self.Village = value; }

		void Awake()
		{
			agent = GetComponent<NavMeshAgent>();
			health = GetComponent<Health>();
			brain = new AllyBrain();
			disorder = new DisorderState();
			corpse = new CorpseClock();
			self = new Combatant(transform, health, new AttackSlots(Combatant.SoldierAttackers));
			targeting = new Targeting(self);
			colliders = GetComponentsInChildren<Collider>();
			health.Died += HandleDied;
		}

		void OnDestroy()
		{
			health.Died -= HandleDied;
		}

		/// <summary>
		/// battle is still null if he was never spawned.
		/// </summary>
		void OnDisable()
		{
			targeting.Leave();
			battle?.PlayerSide.Remove(self);
		}

		public void Spawn(AllyData data, PointBattle battle, float slotLateral, float slotDepth)
		{
			// He is being reused while still lying dead. The battle is told before dying is
			// cleared below, because after that the fact is lost.
			if (dying) battle.Revived(this);
			this.data = data;
			this.battle = battle;
			dying = false;
			swingStarted = false;
			inFight = false;
			fallingBack = false;
			routing = false;
			melee = false;
			regroupUntil = 0f;
			driftRoll = Random.value;
			disorder.Reset();

			foreach (Collider collider in colliders)
				collider.enabled = true;
			agent.enabled = true;
			self.Revive();

			// Rolled once per man: their patience spreads out, so a crowd
			// does not give up at one and the same moment.
			brain.Reset(data, Random.value, Random.value);
			health.ResetTo(data.maxHealth);
			targeting.Reset(battle.EnemySide, true);
			targeting.JoinRanks(battle.PlayerSide);
			battle.PlayerSide.Add(self);

			// He starts at a walk, never above full speed.
			speed = Mathf.Min(data.walkSpeed, data.moveSpeed);
			agent.speed = speed;
			agent.angularSpeed = data.turnSpeed;
			// Stops at 80% of his reach so he halts inside it. An attackRange of 2 stops him at
			// 1.6.
			stopping = data.attackRange * 0.8f;
			agent.stoppingDistance = stopping;

			this.slotLateral = slotLateral;
			this.slotDepth = slotDepth;
			repathTimer = Random.value * repathInterval;
			// float.MaxValue matches no real spot, so the first repath always counts as moved and
			// always sends him.
			lastSlot = new Vector3(float.MaxValue, 0f, 0f);
		}

		// The charge struck his body: shaken (DisorderState,
		// PointBattle). Comes off again by itself, given time.
		public void Shake(MoraleData data, float seconds) => disorder.Shake(data, seconds);

		// Sends him back through the line, letting go of his foe; turned
		// off, he stops routing as well.
		public void FallBack(bool on)
		{
			// Turning it off clears routing even when falling back is already off.
			if (!on) routing = false;
			if (on == fallingBack) return;
			fallingBack = on;
			if (on) targeting.LetGo();
		}

		// The line behind him gave way entirely (PointBattle.FallBackThrough):
		// he lets go of his foe and goes back this far behind his place, at
		// this speed.
		public void Rout(float back, float speed)
		{
			// A second rout while routing keeps the first distance and speed.
			if (routing) return;
			routing = true;
			routBack = back;
			routSpeed = speed;
			fallingBack = true;
			targeting.LetGo();
			lastSlot = new Vector3(float.MaxValue, 0f, 0f);
		}

		// Clears his restlessness (AllyBrain.Calm).
		public void Calm() => brain.Calm();

		// Put in no ranks at all (PointBattle.Melee): he goes to the spot.
		// A regroup lets go of his foe and keeps him from taking a new one
		// until he is there or the time is up.
		public void GoMelee(Vector3 spot, float regroup = 0f, float holdReach = 0f)
		{
			melee = true;
			meleeSpot = spot;
			meleeReach = holdReach;
			// Forces the next repath to send him to the new spot.
			lastSlot = new Vector3(float.MaxValue, 0f, 0f);
			if (regroup > 0f)
			{
				// Until this time, or until he is within regroupArrived of the spot, he takes no
				// foe.
				regroupUntil = Time.time + regroup;
				targeting.LetGo();
			}
		}

		// A number rolled once per man at spawn, deciding which way he drifts.
		public float DriftRoll => driftRoll;

		// Whether he may drift in melee: not while holding, dying, falling
		// back, fighting, backing a man or still regrouping.
		public bool CanDrift => melee && meleeReach <= 0f && !dying && !fallingBack && !routing
			&& targeting.Target == null && targeting.Backing == null
			&& Time.time >= regroupUntil;

		// The spot he goes to (PointBattle.Melee).
		public void Drift(Vector3 spot)
		{
			meleeSpot = spot;
			lastSlot = new Vector3(float.MaxValue, 0f, 0f);
		}

		public void EndMelee()
		{
			melee = false;
			meleeReach = 0f;
		}

		// Has him hurry for a while (AllyBrain.Hurry).
		public void Hurry(float seconds, bool whole = false) => brain.Hurry(seconds, whole);

		// Sends him after the given man.
		public void GoAt(Combatant leader) => targeting.Hunt(leader);

		void Update()
		{
			// The dead do nothing but lie, sink and finally go back to the battle. No other step
			// runs for them.
			if (dying)
			{
				corpse.Tick(Time.deltaTime);
				if (corpse.Gone)
				{
					battle.Release(this);
					return;
				}
				if (corpse.Sinking)
				{
					Vector3 p = transform.position;
					// Sinks from where his feet came to rest, not from wherever the body has been
					// moved since.
					p.y = lyingY - corpse.Depth;
					transform.position = p;
				}
				return;
			}

			disorder.Tick(Time.deltaTime);
			// A new offset from his place, once every millEvery seconds while shaken.
			if (disorder.TakeMill()) mill = Random.insideUnitCircle * disorder.MillRadius;

			// A restless man takes up with whoever is near; one stuck
			// chasing the same man gives him up (AllyBrain.GivesUp).
			if (brain.Restless && targeting.Relieve()) brain.Calm();
			else if (brain.GivesUp(targeting.Target, targeting.Paired)) targeting.GiveUp();

			// Still on the way to a regroup spot: he takes no foe yet.
			bool regroup = melee && Time.time < regroupUntil && FlatDistance(meleeSpot) > regroupArrived;
			// Holding in melee caps how far out he looks for a foe.
			bool bounded = melee && meleeReach > 0f;
			// Holding gives zero reach. A blocked way gives his engage range. Melee gives no limit
			// unless bounded.
			float reach = brain.ReachAtPoint(battle.Holding, battle.WayBlocked && !bounded, melee);
			if (bounded && reach > meleeReach) reach = meleeReach;
			// Falling back or regrouping passes zero reach, so he takes no new foe.
			targeting.Tick(transform.position, Time.deltaTime, fallingBack || regroup ? 0f : reach);
			// Must run before the target is read, so his place is pulled back on the very frame a
			// fight ends.
			KeepGround();

			Combatant target = targeting.Target;

			Vector3 toTarget = target != null
				? target.Transform.position - transform.position
				: Vector3.zero;
			float distance = toTarget.magnitude;
			// A slot on the foe is asked for only while he is within reach. Without one, Tick
			// never strikes.
			bool holdsSlot = targeting.UpdateSlot(target != null && distance <= data.attackRange);

			// Whether he is standing still: determined before this frame
			// moves him.
			bool standsStill = agent.velocity.sqrMagnitude < standingSpeed * standingSpeed;
			bool strike = brain.Tick(target != null, distance, Time.deltaTime, holdsSlot, standsStill);
			// The swing is announced once, swingLead before the blow lands,
			// read off the brain's own timer (AllyBrain.TimeToStrike).
			if (!strike && holdsSlot && brain.Current == AllyBrain.State.Attack)
			{
				if (!swingStarted && brain.TimeToStrike <= swingLead)
				{
					swingStarted = true;
					SwingStarted?.Invoke();
				}
			}
			else swingStarted = false;
			if (brain.Current != AllyBrain.State.Attack)
			{
				// Backing a man out of the line walks him the way he would
				// stand to it, at his own pace, facing the fight.
				if (targeting.Backing != null)
				{
					StandBehind();
					return;
				}

				// StandBehind sets a smaller stopping distance. This puts it back.
				SetStopping(data.attackRange * 0.8f);
				// Right after lastSlot is reset to float.MaxValue, this distance is huge, so he
				// counts as far from his place.
				SetSpeed(routing ? routSpeed : brain.Pace(FlatDistance(lastSlot)) * disorder.SpeedScale);
				repathTimer -= Time.deltaTime;
				if (repathTimer <= 0f)
				{
					repathTimer = repathInterval;

					if (brain.Current == AllyBrain.State.Chase)
					{
						// Chase is only chosen with a target, so target is not null here.
						Vector3 running = target.Transform.position;
						// The path follows a running man (ChasePath).
						if (ChasePath.Repaths(running, lastSlot, Arrived()) && agent.SetDestination(running))
							lastSlot = running;
					}
					else if (routing) battle.MoveToSlot(agent, slotLateral, slotDepth + routBack, slotLateral, ref lastSlot);
					else if (melee)
					{
						// Fixed: no slot line to hit - he goes straight at
						// the spot.
						if (lastSlot != meleeSpot && agent.SetDestination(meleeSpot)) lastSlot = meleeSpot;
					}
					else if (disorder.Active)
					{
						// The mill's sideways offset is divided by EnglishHalfWidth. The divisor
						// is never below 1, so a narrow or zero width cannot enlarge it.
						battle.MoveToSlot(agent, slotLateral + mill.x / Mathf.Max(1f, battle.EnglishHalfWidth),
							slotDepth + mill.y, slotLateral, ref lastSlot);
					}
					else battle.MoveToSlot(agent, slotLateral, slotDepth, slotLateral, ref lastSlot);
				}
				return;
			}

			// Only Attack reaches here, and it always has a target.
			Vector3 towards = target.Transform.position - transform.position;
			towards.y = 0f;
			if (towards.sqrMagnitude > 0.0001f)
				transform.rotation = Quaternion.RotateTowards(transform.rotation,
					Quaternion.LookRotation(towards), data.turnSpeed * Time.deltaTime);

			// A shaken man hits softer (DisorderState.DamageScale).
			if (strike) target.TakeSoldierBlow(data.attackDamage * disorder.DamageScale);
		}

		// Once a fight he was in ends, his place is pulled back to the
		// ground he stands on or the ground the line kept, whichever is
		// further forward, but never further forward than it was.
		void KeepGround()
		{
			bool engaged = targeting.Paired || targeting.Backing != null;
			if (inFight && !engaged)
				slotDepth = Mathf.Min(slotDepth, Mathf.Max(battle.DepthAt(transform.position), battle.KeptDepth));
			// Set every frame, so the pull-back happens only on the frame the fight ends.
			inFight = engaged;
		}

		// Backing off the front rank to stand behind it: the target is the
		// place behind the man holding the front. Walked at his own pace,
		// held close to the man's back once there, facing the fight.
		void StandBehind()
		{
			Vector3 spot = targeting.RearSpot(battle.RankGap);
			float distance = FlatDistance(spot);
			SetStopping(rearStoppingDistance);
			SetSpeed(brain.RearPace(distance) * disorder.SpeedScale);
			if (distance < faceWithin) Face(targeting.FrontFoe);

			repathTimer -= Time.deltaTime;
			if (repathTimer > 0f) return;
			repathTimer = repathInterval;

			// Spots that moved less than 0.75 keep the old path.
			if ((spot - lastSlot).sqrMagnitude < rearRepathDistance * rearRepathDistance) return;
			lastSlot = spot;
			agent.SetDestination(spot);
		}

		// Turned towards the given man, at his own turn speed.
		void Face(Combatant other)
		{
			if (other == null) return;
			Vector3 towards = other.Transform.position - transform.position;
			towards.y = 0f;
			if (towards.sqrMagnitude > 0.0001f)
				transform.rotation = Quaternion.RotateTowards(
					transform.rotation, Quaternion.LookRotation(towards),
					data.turnSpeed * Time.deltaTime);
		}

		// Written to the agent only when the value changes.
		void SetStopping(float value)
		{
			// Exact comparison is enough here. The only aim is to skip writes of the same value.
			if (value == stopping) return;
			stopping = value;
			agent.stoppingDistance = value;
		}

		void SetSpeed(float value)
		{
			if (value == speed) return;
			speed = value;
			agent.speed = value;
		}

		/// <summary>
		/// A partial path never counts as arrived, even when the distance left is small.
		/// </summary>
		bool Arrived() => !agent.pathPending &&
			agent.pathStatus != NavMeshPathStatus.PathPartial &&
			agent.remainingDistance <= agent.stoppingDistance;

		float FlatDistance(Vector3 to)
		{
			Vector3 delta = to - transform.position;
			delta.y = 0f;
			return delta.magnitude;
		}

		// Dies in place where he stood: off every list he was on, his
		// colliders and agent off, and the corpse clock started.
		void HandleDied(Health h)
		{
			dying = true;
			corpse.Start(CorpseClock.Hold(Random.value));
			// Caught before anything moves him, as the height the sinking starts from.
			lyingY = transform.position.y;
			targeting.Leave();
			battle.PlayerSide.Remove(self);
			// Colliders and agent off, so he is no longer struck or steered while lying.
			foreach (Collider collider in colliders) collider.enabled = false;
			agent.enabled = false;
			battle.Fell(this);
			Killed?.Invoke();
			battle.NotifyDied(this);
		}
	}
}
