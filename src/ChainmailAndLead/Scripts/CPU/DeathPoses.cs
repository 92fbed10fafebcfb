using UnityEngine;

namespace ChainmailAndLead
{
	// Which death a man plays, picked from the way the blow came in against
	// the way he faces, and the animator states those deaths are.
	public static class DeathPoses
	{
		public const string FrontState = "Death_Front";
		public const string BackState = "Death_Back";
		public const string LeftState = "Death_Left";
		public const string RightState = "Death_Right";
		public const string HeadFrontState = "Death_HeadFront";
		public const string HeadBackState = "Death_HeadBack";
		public const string RunningState = "Death_Run";

		// Within 45 degrees of straight on counts as front or back.
		const float frontWithin = 0.70710677f;
		const float noWay = 0.0001f;

		public static readonly string[] RandomStates = { "Death_A", "Death_B", "Death_C", "Death_D" };

		// Indexed by the pose's value; poses without a state of their own
		// are zero.
		static readonly int[] hashes =
		{
			0, 0, 0,
			Animator.StringToHash(FrontState),
			Animator.StringToHash(BackState),
			Animator.StringToHash(LeftState),
			Animator.StringToHash(RightState),
			Animator.StringToHash(HeadFrontState),
			Animator.StringToHash(HeadBackState),
		};

		// Every state that is a fall.
		static readonly int[] falls =
		{
			Animator.StringToHash(FrontState),
			Animator.StringToHash(BackState),
			Animator.StringToHash(LeftState),
			Animator.StringToHash(RightState),
			Animator.StringToHash(HeadFrontState),
			Animator.StringToHash(HeadBackState),
			Animator.StringToHash(RunningState),
			Animator.StringToHash(RandomStates[0]),
			Animator.StringToHash(RandomStates[1]),
			Animator.StringToHash(RandomStates[2]),
			Animator.StringToHash(RandomStates[3]),
		};

		// `along` is the way the blow travelled; with no usable direction
		// the pose is left to chance.
		public static DeathPose Pick(Vector3 forward, Vector3 along, bool head)
		{
			// Flattened and reversed: the way the blow came from, as seen from him.
			Vector3 from = new Vector3(-along.x, 0f, -along.z);
			forward.y = 0f;
			if (from.sqrMagnitude < noWay || forward.sqrMagnitude < noWay) return DeathPose.Random;
			from.Normalize();
			forward.Normalize();
			// A blow straight into his face gives 1. One into his back gives -1.
			float facing = Vector3.Dot(forward, from);
			if (facing >= frontWithin) return head ? DeathPose.HeadFront : DeathPose.Front;
			if (facing <= -frontWithin) return head ? DeathPose.HeadBack : DeathPose.Back;
			// The sign of the vertical of forward crossed with from. Facing +z, a blow from +x
			// gives 1, which is Right.
			return forward.z * from.x - forward.x * from.z > 0f ? DeathPose.Right : DeathPose.Left;
		}

		// The flat direction the body falls towards for this pose.
		public static Vector3 Toward(DeathPose pose, Vector3 forward)
		{
			forward.y = 0f;
			forward.Normalize();
			// Facing +z gives right = +x.
			Vector3 right = new Vector3(forward.z, 0f, -forward.x);
			switch (pose)
			{
				case DeathPose.Front:
				case DeathPose.HeadFront:
					return -forward;
				case DeathPose.Back:
				case DeathPose.HeadBack:
					return forward;
				case DeathPose.Left:
					return right;
				case DeathPose.Right:
					return -right;
				default:
					return Vector3.zero;
			}
		}

		// The body pose a head pose falls like.
		public static DeathPose Body(DeathPose pose)
		{
			switch (pose)
			{
				case DeathPose.HeadBack:
					return DeathPose.Back;
				case DeathPose.HeadFront:
					return DeathPose.Front;
			}
			return pose;
		}

		// Whether the pose has a state of its own to play.
		public static bool HasOwnState(DeathPose pose) => Hash(pose) != 0;

		public static string StateOf(DeathPose pose)
		{
			switch (pose)
			{
				case DeathPose.Front:
					return FrontState;
				case DeathPose.Back:
					return BackState;
				case DeathPose.Left:
					return LeftState;
				case DeathPose.Right:
					return RightState;
				case DeathPose.HeadFront:
					return HeadFrontState;
				case DeathPose.HeadBack:
					return HeadBackState;
				default:
					return null;
			}
		}

		public static int Hash(DeathPose pose)
		{
			int index = (int)pose;
			// Values outside the table have no state, so HasOwnState is false for them.
			if (index < 0 || index >= hashes.Length) return 0;
			return hashes[index];
		}

		public static bool IsFall(int hash)
		{
			for (int i = 0; i < falls.Length; i++)
				if (falls[i] == hash) return true;
			return false;
		}
	}
}
