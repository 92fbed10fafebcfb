using UnityEngine;

namespace ChainmailAndLead
{
	// The throw that comes down on the aim after the given flight, under
	// the gravity Ballistics.Step flies it with.
	public static class Lob
	{
		public static Vector3 Velocity(Vector3 from, Vector3 aim, float flight, float gravity)
		{
			// Flight must be above 0. 10 ahead over 2 seconds gives 5 per second across.
			Vector3 velocity = (aim - from) / flight;
			// Lifted by what gravity takes off it over half the flight.
			velocity.y += 0.5f * gravity * flight;
			return velocity;
		}
	}
}
