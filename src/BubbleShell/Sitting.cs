using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BubbleShell
{
    /// <summary>
    /// The focus activities in the world (desks, benches, ...), and sitting down at one through the
    /// game's own focus controller.
    /// </summary>
    internal static class Sitting
    {
        internal sealed class Activity
        {
            public FocusActivity Target;
            public FocusType Type;
            /// <summary>1-based within its type, nearest first.</summary>
            public int Number;
            /// <summary>What it is and how far, such as "bench, 12 m".</summary>
            public string Details;
        }

        /// <summary>Every focus activity in the world, nearest first.</summary>
        public static List<Activity> Activities()
        {
            var me = Game.MyMovement;
            var from = me != null ? me.transform.position : Vector3.zero;
            var numbers = new Dictionary<FocusType, int>();
            var activities = new List<Activity>();
            foreach (var target in Object.FindObjectsByType<FocusActivity>(FindObjectsSortMode.None)
                         .OrderBy(a => Vector3.Distance(from, a.transform.position)))
            {
                numbers.TryGetValue(target.Type, out var number);
                numbers[target.Type] = ++number;
                activities.Add(new Activity
                {
                    Target = target, Type = target.Type, Number = number,
                    Details = $"{target.name.ToLowerInvariant()}, {Vector3.Distance(from, target.transform.position):0} m",
                });
            }
            return activities;
        }

        /// <summary>Sits you at the activity, switching when you're already sitting. A refusal, or null.</summary>
        public static string Sit(Activity activity)
        {
            var focus = Game.MyFocus;
            if (focus == null) return "Join a world first.";
            var target = activity.Target;
            if (target == null) return "That activity isn't there any more.";
            if (focus.Current == target) return "You're sitting there already.";
            if (target.Occupant != null && target.Occupant != Game.MyPlayer) return "Someone is sitting there already.";
            // The game's focus menu ends the old activity before starting the new one.
            if (focus.IsFocus) focus.StopFocus();
            focus.StartFocus(target);
            return null;
        }
    }
}
