using UnityEngine;

namespace ChainmailAndLead
{
	// One man's shake after a charge struck him: slower and weaker for a
	// while, and milling about his place.
	public class DisorderState
	{
		float left;
		float speedScale = 1f;
		float damageScale = 1f;
		float millLeft;
		float millEvery;

		public float MillRadius { get; private set; }

		public bool Active => left > 0f;
		/// <summary>
		/// The scales last after the shake ends but only apply while it is active.
		/// </summary>
		public float SpeedScale => left > 0f ? speedScale : 1f;
		public float DamageScale => left > 0f ? damageScale : 1f;

		public void Reset()
		{
			left = 0f;
			millLeft = 0f;
		}

		// Asked again in the middle of being struck: the longest run of the
		// two, not the sum of them.
		public void Shake(MoraleData data, float seconds)
		{
			speedScale = data.disorderSpeed;
			damageScale = data.disorderDamage;
			MillRadius = data.millRadius;
			millEvery = data.millEvery;
			// A fresh shake starts the mill clock at a random point, so struck men do not all mill
			// on the same frame.
			if (left <= 0f) millLeft = Random.value * millEvery;
			// Example: 3 seconds left plus a shake of 2 leaves 3, not 5.
			left = left > seconds ? left : seconds;
		}

		public void Tick(float deltaTime)
		{
			// Stops counting once the shake is over.
			if (left <= 0f) return;
			left -= deltaTime;
			millLeft -= deltaTime;
		}

		// True once per `millEvery` while disordered; the caller picks a new
		// offset from his place then.
		public bool TakeMill()
		{
			if (left <= 0f || millLeft > 0f) return false;
			millLeft = millEvery;
			return true;
		}
	}
}
