using UnityEngine;

namespace ChainmailAndLead
{
    // Draws one shot's path as a line from its muzzle to its hit.
    [RequireComponent(typeof(LineRenderer))]
    public class Tracer : MonoBehaviour
    {
        private LineRenderer line;

        private void Awake()
        {
            line = GetComponent<LineRenderer>();
        }

        public void Show(Vector3 from, Vector3 to)
        {
            // The line needs a position count of at least two.
            line.SetPosition(0, from);
            line.SetPosition(1, to);
        }
    }
}
