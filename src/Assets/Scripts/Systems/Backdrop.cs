using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>
    /// Ground round the stage so it does not end at the fence: it follows the target across the
    /// ground plane.
    /// </summary>
    public class Backdrop : MonoBehaviour
    {
        [SerializeField] private Transform target;

        private void LateUpdate()
        {
            Vector3 at = target.position;
            // Y is pinned to zero so the ground stays on the plane when the target climbs or
            // jumps.
            transform.position = new Vector3(at.x, 0f, at.z);
        }
    }
}
