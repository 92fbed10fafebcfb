using UnityEngine;

namespace ChainmailAndLead
{
	// When a man running after another has to be given a new path
	// (Ally.Update): once the old one was reached, or once the man he is
	// after has moved further than RepathDistance from where it was sent.
	public static class ChasePath
	{
		public const float RepathDistance = 1.5f;

		public static bool Repaths(Vector3 man, Vector3 sent, bool arrived)
		{
			// The comparison is squared, so the threshold is 2.25 for 1.5 metres. Once he has
			// arrived, he always repaths.
			if (!arrived) return (man - sent).sqrMagnitude > RepathDistance * RepathDistance;
			return true;
		}
	}
}
