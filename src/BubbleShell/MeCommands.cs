/*
 * Adds the You group of commands that act on your own character: where you are, teleporting,
 * emotes, sitting in or leaving focus activities, and sending chat. Each handler first checks that
 * Game finds your movement, focus or chat objects and warns if not. It then works through Game,
 * Sitting and SeatedMoves and returns null, so it finishes inside the call. Teleport chooses a
 * seated or a standing move by whether you are in a focus activity. where prints coordinates in
 * the same invariant one-decimal form that tp parses, so its hint can be typed back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BubbleShell
{
    internal static class MeCommands
    {
        public const string Group = "You";

        public static void Register(Shell shell)
        {
            shell.Register(new Command { Name = "where", Aliases = new[] { "pos" }, Group = Group, Usage = "where",
                Help = "Where you are on the map and which way you face.", Run = Where });
            shell.Register(new Command { Name = "tp", Aliases = new[] { "teleport" }, Group = Group,
                Usage = "tp <x y z> | tp <player>",
                Help = "Moves you to a spot (from where), or beside a player. ~ means where you are now: "
                     + "tp ~ ~2 ~ hops you up 2. Standing, you land on the ground beside a player. Sitting "
                     + "at your desk (or any activity on open ground) you go as you are, desk and all, at "
                     + "their height, so you can teleport around while flying with Desk Swarm; not at a "
                     + "seat spot like a bench.",
                Run = Teleport,
                Complete = (s, a, i) => i == 0 ? Game.Players().Where(p => !p.IsMe).Select(p => p.PlainName) : null });
            shell.Register(new Command { Name = "emote", Group = Group, Usage = "emote <number> | emote list",
                Help = "Plays an emote, numbered around the emote wheel from the top.", Run = Emote });
            shell.Register(new Command { Name = "sit", Group = Group, Usage = "sit <kind> [number] | sit list [kind]",
                Help = "Sits you down in a focus activity, like the focus menu: sit read, sit write 2. "
                     + "sit list shows the kinds, sit list read shows what's in one. Already sitting, it switches.",
                Run = Sit,
                Complete = (s, a, i) => i == 0
                    ? Enum.GetNames(typeof(FocusType)).Select(n => n.ToLowerInvariant()).Concat(new[] { "list" })
                    : (i == 1 && a.Is(0, "list")
                        ? Enum.GetNames(typeof(FocusType)).Select(n => n.ToLowerInvariant())
                        : null) });
            shell.Register(new Command { Name = "stand", Group = Group, Usage = "stand",
                Help = "Stands you up, like the stand-up key.", Run = Stand });
            shell.Register(new Command { Name = "say", Group = Group, Usage = "say <message>",
                Help = "Says it in chat, on the chat tab you have open (Local or Global). "
                     + "The game's own limits apply: 250 letters, 10 messages in 5 seconds.", Run = Say });
        }

        private static IEnumerator Where(Shell shell, Args args)
        {
            var me = Game.MyMovement;
            if (me == null) { shell.Warn("Join a world first."); return null; }

            Vector3 at = me.transform.position;
            float facing = me.transform.eulerAngles.y;
            var focus = Game.MyFocus;
            // Sitting wins over swimming, and swimming wins over standing. A null focus counts as
            // not sitting.
            string state = focus != null && focus.IsFocus ? "sitting" : me.IsInWater ? "swimming" : "standing";

            shell.Print("x " + F(at.x) + "  y " + F(at.y) + "  z " + F(at.z), LineKind.Normal);
            // The hint uses the same F format, so a position of (12.34, 0.5, -7) gives tp 12.3 0.5
            // -7.0.
            shell.Hint($"facing {facing:0}°, {state}. Back here later: tp {F(at.x)} {F(at.y)} {F(at.z)}");
            return null;
        }

        /// <summary>
        /// Tries the words as three coordinates first. Only if that fails does it take the whole
        /// rest of the line as a player name.
        /// </summary>
        private static IEnumerator Teleport(Shell shell, Args args)
        {
            var me = Game.MyMovement;
            if (me == null) { shell.Warn("Join a world first."); return null; }
            if (args.Count == 0) { shell.Warn("Usage: tp <x y z> or tp <player>"); return null; }

            var focus = Game.MyFocus;
            bool sitting = focus != null && focus.IsFocus;
            // At your desk the server trusts you to step as far as you like yourself, so the
            // desk can be brought along; the game calls that "flying".
            string refused = sitting ? Game.WhyCantMoveSeated() : Game.WhyCantMove();
            // Each check returns a reason when you can't move right now, and null when you can.
            if (refused != null) { shell.Warn(refused); return null; }

            Vector3 here = me.transform.position;
            // All three words must parse. The ~ forms resolve against your current position, so at
            // y 10, ~2 gives 12.
            if (args.Count == 3 && TryCoord(args[0], here.x, out float cx) && TryCoord(args[1], here.y, out float cy)
                && TryCoord(args[2], here.z, out float cz))
            {
                var spot = new Vector3(cx, cy, cz);
                // A value beyond 5000 on any axis is refused. The limit applies after ~ offsets
                // are added.
                if (Mathf.Abs(cx) > 5000 || Mathf.Abs(cy) > 5000 || Mathf.Abs(cz) > 5000)
                {
                    shell.Warn("That's very far off the map."); return null;
                }
                Move(sitting, spot, me.transform.eulerAngles.y);
                shell.Print($"Whoosh! Now at x {F(cx)}  y {F(cy)}  z {F(cz)}.", LineKind.Normal);
                return null;
            }

            // Three words that aren't all coordinates also land here, so "tp a b c" looks for a
            // player called "a b c".
            var target = Game.FindPlayer(args.Rest(0), out var error);
            if (target == null)
            {
                // With three words and a "Nobody here" error, the coordinate usage is shown
                // instead of the lookup's own error.
                shell.Warn(args.Count == 3 && error != null && error.StartsWith("Nobody here")
                    ? "Usage: tp <x y z> (numbers, or ~ for where you are) or tp <player>" : error);
                return null;
            }
            var p = target.Value;

            // A few steps off to their right, standing on the ground: teleporting seated means
            // "drift along where we are", and we want somewhere you can walk to.
            var beside = p.Player.transform.position + p.Player.transform.right * (sitting ? 1.6f : 1f);
            // Standing, Game.Ground is asked from 1.5 above the spot with a distance of 50. When
            // it reports ground, the spot takes that height. Seated, or when it finds no ground,
            // the target's height stays.
            if (!sitting && Game.Ground(beside + Vector3.up * 1.5f, 50f, out float ground)) beside.y = ground;
            Move(sitting, beside, p.Player.transform.eulerAngles.y);
            shell.PrintRich(Shell.Colored(Shell.TextColor, "Whoosh! Now beside ") + p.Name + Shell.Colored(Shell.TextColor, "."));
            return null;
        }

        /// <summary>
        /// Seated, SeatedMoves.BeforeMove gets your focus before Game.MoveSeated runs. Standing
        /// goes through Game.Teleport.
        /// </summary>
        private static void Move(bool seated, Vector3 position, float yaw)
        {
            if (seated)
            {
                SeatedMoves.BeforeMove(Game.MyFocus);
                Game.MoveSeated(position, yaw);
            }
            else Game.Teleport(position, yaw);
        }

        /// <summary>A teleport number: "4" is an exact spot, "~2" is where you are plus 2.</summary>
        private static bool TryCoord(string text, float now, out float value)
        {
            if (text.StartsWith("~", StringComparison.Ordinal))
            {
                string rest = text.Substring(1);
                // A bare ~ keeps the current value and ~-3 subtracts 3. A rest that won't parse,
                // such as ~x, fails the whole coordinate.
                if (rest.Length == 0) { value = now; return true; }
                if (float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out float off))
                {
                    value = now + off; return true;
                }
                value = 0; return false;
            }
            // Plain numbers parse in the invariant culture, so 1.5 works and 1,5 fails whatever
            // the system locale.
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        private static IEnumerator Emote(Shell shell, Args args)
        {
            if (Game.MyMovement == null) { shell.Warn("Join a world first."); return null; }

            int count = Game.EmoteCount;
            if (args.Count == 0 || args.Is(0, "list"))
            {
                shell.Print($"There are {count} emotes: emote 1 to emote {count}.", LineKind.Normal);
                shell.Hint("They go around the emote wheel from the top, like its buttons. Try: bind 1 \"emote 1\"");
                return null;
            }
            // Users count from 1, but Game.Emote takes a 0-based index, so emote 3 plays index 2.
            // If count is 0, every number fails this range check.
            if (!int.TryParse(args[0], out int number) || number < 1 || number > count)
            {
                shell.Warn($"Pick a number from 1 to {count}."); return null;
            }
            string refused = Game.Emote(number - 1);
            if (refused != null) shell.Warn(refused);
            return null;
        }

        /// <summary>
        /// sit and sit list summarise the kinds, sit list &lt;kind&gt; lists one kind's activities,
        /// and sit &lt;kind&gt; [n] sits in the nth activity of that kind, 1 by default.
        /// </summary>
        private static IEnumerator Sit(Shell shell, Args args)
        {
            if (Game.MyMovement == null) { shell.Warn("Join a world first."); return null; }

            var all = Sitting.Activities();
            if (args.Count == 0 || args.Is(0, "list"))
            {
                if (args.Count >= 2)
                {
                    if (!TryKind(args[1], out var kind)) { shell.Warn($"There's no {args[1]} kind. sit list shows them."); return null; }
                    var some = all.Where(a => a.Type == kind).ToList();
                    if (some.Count == 0) shell.Warn($"No {Name(kind)} activities here.");
                    foreach (var a in some) shell.Print($"sit {Name(kind)} {a.Number}  ({a.Details})", LineKind.Normal);
                    return null;
                }
                // Grouping sees only the activities present, so kinds with none here don't appear.
                foreach (var group in all.GroupBy(a => a.Type))
                    shell.Print($"{Name(group.Key),-10} {group.Count()} to pick from", LineKind.Normal);
                shell.Hint("sit read sits you down reading; sit read 2 picks the second. sit list read shows them.");
                return null;
            }

            if (!TryKind(args[0], out var wanted)) { shell.Warn($"There's no {args[0]} kind. sit list shows them."); return null; }

            var options = all.Where(a => a.Type == wanted).ToList();
            if (options.Count == 0) { shell.Warn($"No {Name(wanted)} activities here."); return null; }

            int pick = 1;
            // pick stays 1 with no second word. A failed TryParse sets it to 0, which the range
            // check also rejects.
            if (args.Count > 1 && (!int.TryParse(args[1], out pick) || pick < 1 || pick > options.Count))
            {
                shell.Warn($"Pick a number from 1 to {options.Count}."); return null;
            }

            // pick is a position in the filtered list, in the order Activities returns, so sit
            // write 2 takes the second write activity.
            var activity = options[pick - 1];
            string refused = Sitting.Sit(activity);
            if (refused != null) shell.Warn(refused);
            else shell.Print($"Sitting: {Name(wanted)} {pick} ({activity.Details}).", LineKind.Normal);
            return null;
        }

        /// <summary>
        /// Returns the first FocusType, in the order Enum.GetValues gives, whose name starts with
        /// the text ignoring case, so short forms like "re" work. An empty text would match the
        /// first value.
        /// </summary>
        private static bool TryKind(string text, out FocusType type)
        {
            foreach (FocusType k in Enum.GetValues(typeof(FocusType)))
                if (k.ToString().StartsWith(text, StringComparison.OrdinalIgnoreCase)) { type = k; return true; }
            type = default; return false;
        }

        private static string Name(FocusType type) => type.ToString().ToLowerInvariant();

        private static IEnumerator Stand(Shell shell, Args args)
        {
            var focus = Game.MyFocus;
            if (focus == null) { shell.Warn("Join a world first."); return null; }
            if (!focus.IsFocus) { shell.Hint("You're already standing."); return null; }
            // Standing up is refused while Game.DeskSwarmPiloting reports true.
            if (Game.DeskSwarmPiloting()) { shell.Warn("You're flying with Desk Swarm. Land first."); return null; }
            Game.StandUp();
            return null;
        }

        private static IEnumerator Say(Shell shell, Args args)
        {
            var channel = Game.Channel;
            // The UI manager is only fetched in a world. A missing channel, UI or input box all
            // give the same warning.
            var ui = Game.InWorld ? MonoSingleton<UIManager>.I : null;
            if (channel == null || ui == null || ui.MessageInput == null) { shell.Warn("Join a world first."); return null; }

            string text = args.Rest(0).Trim();
            if (text.Length == 0) { shell.Warn("Say what? Usage: say <message>"); return null; }
            if (Game.MenuOpen()) { shell.Warn("Close the open menu first."); return null; }

            // Chat sends whatever is in its box, and pressing send is the whole API.
            // So put our words there, press it once, and put the typed box back.
            string kept = ui.MessageInput.text;
            ui.MessageInput.text = text;
            channel.OnEnterPressed();
            // The typed text is restored only when there was some and it differs from what was
            // sent. Otherwise the box keeps whatever the send step left.
            if (!string.IsNullOrEmpty(kept) && kept != text) ui.MessageInput.text = kept;

            // The game won't tell us if its limits refused the message; say where it went.
            shell.Hint(channel.Islocal ? "(said in Local chat)" : "(said in Global chat)");
            return null;
        }

        /// <summary>
        /// One decimal place with a dot in any locale, which TryCoord parses back. -7 becomes -7.0
        /// and 12.34 becomes 12.3.
        /// </summary>
        private static string F(float value) => value.ToString("0.0", CultureInfo.InvariantCulture);
    }
}
