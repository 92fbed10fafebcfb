using UnityEngine;

namespace ChainmailAndLead
{
	// One man's decision each frame, and nothing else: whether he is at his
	// place or running at something, and - only once he is there -
	// whether that something is close enough to hit. His place is
	// PointBattle's business; this one fights and nothing more.
	//
	// Move speed, reach and swing are read off AllyData at decision time,
	// not baked into this script.
	public class AllyBrain
	{
		public enum State { Advance, Chase, Attack }
		public State Current { get; private set; }

		const float restlessSpread = 0.15f;

		AllyData data;
		// How long to a strike landing. Set to the windup on coming into
		// reach, so a man walking on to an enemy strikes after the windup
		// rather than sitting through a whole cooldown first; set to the
		// cooldown after each strike.
		float attackTimer;

		// Time spent standing still without striking (Restless).
		float idle;
		// Time spent standing still while chasing the same man (GivesUp).
		float stuck;
		object man;

		// This man's rolled patience (Data.restlessAfter).
		float restlessAfter;

		// This man's rolled time between strikes
		// (AllyData.attackCooldown).
		float attackCooldown;

		// How far the rolled cooldown may stray either way.
		const float swingSpread = 0.2f;

		float hurry;
		bool hurryWhole;

		// How long until the next strike lands.
		public float TimeToStrike => attackTimer;

		// The speed a man is to go at just now. Chasing, or hurried all the
		// way, or hurried while still far from his place, he goes at full
		// speed; otherwise at a jog when far from his place and at a walk
		// near it, never faster than full speed.
		public float Pace(float toPlace) =>
			Current != State.Chase && (!(hurry > 0f) || !hurryWhole && !(toPlace > data.marchWithin))
			? Mathf.Min(toPlace > data.marchWithin ? data.jogSpeed : data.walkSpeed, data.moveSpeed)
			: data.moveSpeed;

		// The whistle, not the pace a man is already doing (Pace): the
		// brain cannot tell where he is running from, the ordering does
		// (PointBattle.Hurry).
		public void Hurry(float seconds, bool whole = false) { hurry = seconds; hurryWhole = whole; }

		// Stood still long enough without striking.
		public bool Restless => idle >= restlessAfter;

		// How far away a foe may be for him to take it: his engage range,
		// or anywhere once he is restless.
		public float Reach
		{
			get
			{
				if (!Restless) return data.engageRange;
				return float.PositiveInfinity;
			}
		}

		/// <summary>
		/// Holding always wins with zero reach, then a blocked way, then melee.
		/// </summary>
		public float ReachAtPoint(bool holding, bool wayBlocked, bool melee = false) => !holding
			? wayBlocked ? data.engageRange : melee ? float.PositiveInfinity : Reach
			: 0f;

		// Pace to the spot behind the front man: a jog while far from it, a
		// walk near it, never faster than full speed.
		public float RearPace(float toSpot) => Mathf.Min(
			toSpot > rearMarchWithin ? data.jogSpeed : data.walkSpeed, data.moveSpeed);

		// Further than this from the spot behind the front man, he jogs.
		const float rearMarchWithin = 3f;

		// Every man's patience is rolled once (Reset) rather than this
		// being one constant, so a whole line of them gives up across a
		// spread of times rather than all at the same one (restlessSpread).
		public void Reset(AllyData data, float roll = 0.5f, float swingRoll = 0.5f)
		{
			this.data = data;
			// restlessSpread 0.15 keeps this within 15% either way. Example: restlessAfter 10
			// gives 8.5 at roll 0 and 11.5 at roll 1.
			restlessAfter = data.restlessAfter * (1f + restlessSpread * (2f * roll - 1f));
			// Within 20% either way. Example: a cooldown of 2 gives 1.6 to 2.4.
			attackCooldown = data.attackCooldown * (1f + swingSpread * (2f * swingRoll - 1f));
			Current = State.Advance;
			attackTimer = 0f;
			idle = 0f;
			stuck = 0f;
			man = null;
			hurry = 0f;
			hurryWhole = false;
		}

		// True exactly once per strike that lands: the caller applies
		// the damage at the moment of a True return rather than the
		// brain reaching across to deal it. No slot open is no strike.
		public bool Tick(bool hasTarget, float distanceToTarget, float deltaTime, bool hasAttackSlot, bool standing)
		{
			// Counts below zero freely. Pace treats anything not above zero as not hurried.
			hurry -= deltaTime;
			State next = !hasTarget
				? State.Advance
				: distanceToTarget <= data.attackRange ? State.Attack : State.Chase;

			// Changing into attack from anything else starts the windup in
			// the same breath as noticing the change, so he begins raising
			// his weapon at the instant he comes within range rather than a
			// full cooldown later.
			if (next == State.Attack && Current != State.Attack)
				attackTimer = data.attackWindup;

			Current = next;

			// Only a blow in progress resets patience. Standing still chasing, or without a slot,
			// keeps counting.
			bool striking = Current == State.Attack && hasAttackSlot;
			if (striking) idle = 0f;
			if (striking) stuck = 0f;
			else if (standing)
			{
				idle += deltaTime;
				if (Current == State.Chase) stuck += deltaTime;
			}

			if (Current != State.Attack || !hasAttackSlot) return false;

			attackTimer -= deltaTime;
			if (attackTimer > 0f) return false;

			// Set rather than added, so time overshot on a long frame is dropped and the next blow
			// is a full cooldown away.
			attackTimer = attackCooldown;
			return true;
		}

		// Resets his restlessness.
		public void Calm() => idle = 0f;

		// True once he has stood still chasing the same paired man for as
		// long as his patience lasts.
		public bool GivesUp(object man, bool paired)
		{
			// Switched to someone new: patience is for the man in front, not
			// for how long having none has gone on before him.
			if (man != this.man) { this.man = man; stuck = 0f; }
			// Only a paired chase that is stuck counts. After giving up, the count starts again.
			if (!paired || Current != State.Chase || stuck < restlessAfter) return false;
			stuck = 0f;
			return true;
		}
	}
}
