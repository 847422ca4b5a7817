using System.Collections.Generic;
using UnityEngine;

namespace BubbleShell
{
    /// <summary>
    /// Sitting down can move you by teleport, so the trigger areas you were in when you sat
    /// down never hear that you left. The areas are recorded before the move, and once you
    /// stand up every one you are no longer in gets an OnTriggerExit.
    /// </summary>
    internal static class SeatedMoves
    {
        /// <summary>
        /// Set from the first move of a sit until Update sees that the sit has ended.
        /// </summary>
        private static PlayerFocusController _sitter;
        private static HashSet<Collider> _areas;

        public static void BeforeMove(PlayerFocusController me)
        {
            if (_sitter == me)
            {
                return; // further moves in the same sit; leave records from the first one
            }
            _sitter = me;
            // While piloting the desk swarm the areas are recorded as empty rather than not
            // at all, so standing up finishes the move without reporting any area.
            _areas = Game.DeskSwarmPiloting()
                ? new HashSet<Collider>()
                : At(me, me.transform.position);
        }

        public static void Update()
        {
            // The object cast bypasses Unity's destroyed check. A sitter destroyed mid-sit
            // therefore still reaches the clearing below instead of staying recorded forever.
            if ((object)_sitter == null)
            {
                return;
            }

            if (_sitter != null && _sitter.IsFocus)
            {
                return; // still sitting; wait
            }

            PlayerFocusController me = _sitter;
            HashSet<Collider> before = _areas;
            _sitter = null;
            _areas = null;
            // A destroyed sitter is dropped without reporting any areas.
            if (me != null)
            {
                LeaveOld(me, before);
            }
        }

        /// <summary>
        /// The trigger areas overlapping a capsule the size of this player's character
        /// controller at this position.
        /// </summary>
        private static HashSet<Collider> At(PlayerFocusController me, Vector3 position)
        {
            HashSet<Collider> areas = new HashSet<Collider>();
            CharacterController controller = me.GetComponent<CharacterController>();
            if (controller == null)
            {
                return areas;
            }

            float r = controller.radius;
            Vector3 c = position + controller.center;
            // This is the distance from the capsule's centre to each end sphere's centre, and it
            // is zero when the height is no more than twice the radius. Example: height 2 and
            // radius 0.5 give 0.5, so the sphere centres sit 0.5 above and below c.
            float half = Mathf.Max(0f, controller.height / 2f - r);
            // ~0 tests every layer, and Collide returns triggers whatever the physics default is.
            foreach (Collider hit in Physics.OverlapCapsule(
                c + Vector3.up * half, c - Vector3.up * half, r, ~0, QueryTriggerInteraction.Collide))
            {
                // Players' hitboxes are triggers too, and someone else sitting in the same
                // spot should not count as a room someone is leaving.
                if (hit.isTrigger && hit.GetComponentInParent<PlayerController>() == null)
                {
                    areas.Add(hit);
                }
            }
            return areas;
        }

        private static void LeaveOld(PlayerFocusController me, HashSet<Collider> before)
        {
            if (before == null || before.Count == 0)
            {
                return;
            }

            // The areas are measured again at the standing spot, and any that still overlap are
            // not reported as left.
            HashSet<Collider> here = At(me, me.transform.position);

            CharacterController controller = me.GetComponent<CharacterController>();
            PlayerAreaChecker checker =
                me.GetComponent<PlayerAreaChecker>() ?? me.GetComponentInChildren<PlayerAreaChecker>();
            int left = 0;
            foreach (Collider area in before)
            {
                if (area == null || here.Contains(area))
                {
                    continue;
                }

                // Both sides get the message: the player's area checker hears about the area, and
                // the area hears about the character controller. DontRequireReceiver means nothing
                // fails when no script handles the message.
                if (checker != null)
                {
                    checker.gameObject.SendMessage("OnTriggerExit", area, SendMessageOptions.DontRequireReceiver);
                }
                if (controller != null)
                {
                    area.gameObject.SendMessage("OnTriggerExit", controller, SendMessageOptions.DontRequireReceiver);
                }
                // The area is counted even when neither message could be sent.
                left++;
            }
            if (left > 0)
            {
                Plugin.Log.LogInfo($"Stood up away from where you sat down (tp), so told the game you left {left} area(s) there.");
            }
        }
    }
}
