using UnityEngine;

namespace ChainmailAndLead
{
	// Where an arrow is and where it meets something, worked out the same
	// way every time it is asked. Nothing here knows what an arrow strikes
	// or does; the callers say what counts as being in the way.
	public static class Ballistics
	{
		// One step of flight under the given gravity.
		public static Vector3 Step(Vector3 position, ref Vector3 velocity, float gravity, float dt)
		{
			Vector3 next = position + velocity * dt;
			// The half-g-dt-squared term makes the drop exact for constant gravity, so the arc
			// does not depend on the step size.
			next.y -= 0.5f * gravity * dt * dt;
			velocity.y -= gravity * dt;
			return next;
		}

		// Whatever the segment runs through, nearest first, written into
		// what is given rather than returned as an array: this is asked once
		// for every arrow, every frame.
		public static int CastSegment(Vector3 from, Vector3 to, RaycastHit[] hits, int mask)
		{
			Vector3 delta = to - from;
			float length = delta.magnitude;
			// A zero-length segment would divide by zero below, so it hits nothing.
			if (length < 0.0001f) return 0;
			int count = Physics.RaycastNonAlloc(from, delta / length, hits, length, mask,
				QueryTriggerInteraction.Ignore);
			// RaycastNonAlloc gives no order, so this insertion sort puts the nearest first. count
			// never exceeds hits.Length.
			for (int i = 1; i < count; i++)
			{
				RaycastHit hit = hits[i];
				int j = i - 1;
				while (j >= 0 && hits[j].distance > hit.distance)
				{
					hits[j + 1] = hits[j];
					j--;
				}
				hits[j + 1] = hit;
			}
			return count;
		}
	}
}
