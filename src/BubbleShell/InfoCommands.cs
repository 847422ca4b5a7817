/*
 * Adds the Info group of shell commands, which report on the players, the Steam lobby, the
 * network, loaded BepInEx plugins and versions, and switch an fps counter. Register hands each
 * command to the shell with a Run delegate. Each handler prints through the shell and returns null
 * rather than a coroutine, so it finishes inside the call. Player and host facts come from the
 * Game helper and Steam matchmaking, and plugin facts come from BepInEx's Chainloader. ShowFps is
 * the only state this class keeps, and the fps command flips it.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Steamworks;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BubbleShell
{
    internal static class InfoCommands
    {
        public const string Group = "Info";

        // Dorsavio Scripts' own plugins all start with our prefix.
        private const string OurPrefix = "cylatec.ontogether.";

        public static bool ShowFps;

        // The game keeps which animations stand for sitting in its settings.
        private static readonly AccessTools.FieldRef<GameSettings, List<int>> LandFocusAnims
            = AccessTools.FieldRefAccess<GameSettings, List<int>>("_animationStates");
        /// <summary>
        /// The same lookup for the water list. Players merges both lists, so a player counts as
        /// sitting on land or in water.
        /// </summary>
        private static readonly AccessTools.FieldRef<GameSettings, List<int>> WaterFocusAnims
            = AccessTools.FieldRefAccess<GameSettings, List<int>>("_animationStatesWater");

        public static void Register(Shell shell)
        {
            shell.Register(new Command { Name = "players", Aliases = new[] { "who" }, Group = Group,
                Usage = "players", Help = "Everyone in the session: how far away they are and whether they're sitting.",
                Run = Players });
            shell.Register(new Command { Name = "mods", Group = Group, Usage = "mods",
                Help = "Every BepInEx mod you have loaded, with its version. o marks ours.", Run = Mods });
            shell.Register(new Command { Name = "session", Aliases = new[] { "lobby" }, Group = Group,
                Usage = "session", Help = "The session you're in: name, players, host, who can find it.", Run = Session });
            shell.Register(new Command { Name = "net", Aliases = new[] { "ping" }, Group = Group,
                Usage = "net", Help = "Network facts: host or not, ping to the host, ticks a second.", Run = Net });
            shell.Register(new Command { Name = "fps", Group = Group, Usage = "fps [on|off]",
                Help = "A frames-a-second counter in the top-left corner.", Run = Fps,
                Complete = (s, a, i) => i == 0 ? new[] { "on", "off" } : null });
            shell.Register(new Command { Name = "version", Group = Group, Usage = "version",
                Help = "Which Bubble Shell, game, Unity and BepInEx you're running.", Run = Version });
        }

        /// <summary>
        /// Prints one row per player: a running index, distance from you in whole metres, sitting
        /// or up, and a host mark.
        /// </summary>
        private static IEnumerator Players(Shell shell, Args args)
        {
            var players = Game.Players();
            // An empty list means either you are in a world whose players aren't ready yet or you
            // aren't in one, and InWorld picks which warning to show.
            if (players.Count == 0) { shell.Warn(Game.InWorld ? "The player list isn't ready yet." : "Join a world first."); return null; }

            var me = Game.MyMovement;
            // host stays 0 outside a Steam lobby. The host mark below also needs a non-zero id, so
            // no one is marked host then.
            ulong host = 0;
            var lobby = Game.Lobby;
            if (lobby != CSteamID.Nil) host = SteamMatchmaking.GetLobbyOwner(lobby).m_SteamID;

            // A player counts as sitting when their current animation is in either settings list.
            // A null list counts as empty.
            var seatAnims = new HashSet<int>();
            var settings = ScriptableSingleton<GameSettings>.I;
            seatAnims.UnionWith(LandFocusAnims(settings) ?? new List<int>());
            seatAnims.UnionWith(WaterFocusAnims(settings) ?? new List<int>());

            shell.Print($"{players.Count} here:", LineKind.Normal);
            int n = 1;
            foreach (var p in players)
            {
                // Your own row, or every row when your own movement isn't found, shows "you"
                // instead of a distance. A player 12.6 m away prints as 13 m.
                string distance = p.IsMe || me == null ? "you"
                    : $"{Vector3.Distance(me.transform.position, p.Player.transform.position):0} m";
                string seat = seatAnims.Contains(Game.AnimOf(p.Player)) ? "sitting" : "up";
                string hostMark = p.SteamId != 0 && p.SteamId == host ? " (host)" : "";
                // Index, distance and seat are escaped and padded into columns: the index
                // right-aligned in 2, the distance in 6, the seat left-aligned in 8. The name is
                // appended without escaping.
                shell.PrintRich(Shell.Colored(Shell.TextColor, Shell.Escape($"{n,2}  {distance,6}  {seat,-8}"))
                    + p.Name + Shell.Colored(Shell.DimColor, hostMark));
                n++;
            }
            return null;
        }

        private static IEnumerator Mods(Shell shell, Args args)
        {
            // Plugins with the prefix sort first, then all plugins sort by name ignoring case, so
            // the marked ones head the list.
            var plugins = Chainloader.PluginInfos.Values
                .OrderBy(p => p.Metadata.GUID.StartsWith(OurPrefix, StringComparison.Ordinal) ? 0 : 1)
                .ThenBy(p => p.Metadata.Name, StringComparer.OrdinalIgnoreCase).ToList();

            int ours = 0;
            foreach (var p in plugins)
            {
                // The same ordinal, case-sensitive prefix test as the sort key, repeated here to
                // count and mark each plugin.
                var mine = p.Metadata.GUID.StartsWith(OurPrefix, StringComparison.Ordinal);
                if (mine) ours++;
                string line = $"{(mine ? "o" : " ")} {p.Metadata.Name} {p.Metadata.Version}";
                shell.Print(line, mine ? LineKind.Normal : LineKind.Dim);
            }
            shell.Hint($"{plugins.Count} mods loaded, {ours} of them Dorsavio Scripts.");
            return null;
        }

        /// <summary>
        /// Prints the lobby's name, member count against its limit, owner and visibility flags, all
        /// read from Steam.
        /// </summary>
        private static IEnumerator Session(Shell shell, Args args)
        {
            var lobby = Game.Lobby;
            if (lobby == CSteamID.Nil) { shell.Warn("You're not in a session."); return null; }

            // A null name becomes empty before ConsoleName formats it.
            string name = SteamMatchmaking.GetLobbyData(lobby, "Name") ?? "";
            int players = SteamMatchmaking.GetNumLobbyMembers(lobby);
            // The member limit counts the host, as the player count does, so a full lobby of 8
            // shows 8 of 8. Math.Max keeps at least 1: a limit of 0 shows 1.
            int seats = Math.Max(1, SteamMatchmaking.GetLobbyMemberLimit(lobby));
            var host = SteamMatchmaking.GetLobbyOwner(lobby);
            // When you own the lobby, it prints "you" instead of a persona name.
            string hostName = host == SteamUser.GetSteamID() ? "you" : SteamFriends.GetFriendPersonaName(host);
            // Lobby data comes back as text, "t" for yes and "f" for no.
            bool listed = SteamMatchmaking.GetLobbyData(lobby, "public") != "f";
            // The defaults differ: listed is yes unless the value is exactly "f", so a missing key
            // counts as listed, while asking to join is off unless the value is exactly "t".
            bool asks = SteamMatchmaking.GetLobbyData(lobby, "request") == "t";

            shell.PrintRich(Shell.Colored(Shell.TextColor, "Name: ") + Shell.Colored(Shell.BrightColor, Game.ConsoleName(name)));
            shell.Print($"Players: {players} of {seats}", LineKind.Normal);
            shell.Print("Host: " + hostName, LineKind.Normal);
            shell.Print("In the session list: " + (listed ? "yes" : "no (private)") + (asks ? ", asks to join" : ""), LineKind.Normal);
            shell.Hint($"Steam lobby {lobby.m_SteamID}");
            return null;
        }

        /// <summary>
        /// A null tick object counts as not connected. Otherwise it prints your role, the ping for
        /// guests, and the tick rate and current tick.
        /// </summary>
        private static IEnumerator Net(Shell shell, Args args)
        {
            var ticks = Game.Ticks;
            if (ticks == null) { shell.Warn("Not connected."); return null; }

            bool host = Game.IsHost;
            shell.Print(host ? "You're the host: your game runs the session." : "You're a guest: the host's game runs the session.", LineKind.Normal);
            // rtt is treated as seconds and printed as whole milliseconds, so 0.0437 prints 44 ms.
            // The host gets no ping line.
            if (!host) shell.Print($"Ping to the host: {ticks.rtt * 1000.0:0} ms", LineKind.Normal);
            shell.Print($"{ticks.tickRate} network ticks a second, now at tick {ticks.syncedPreciseTick:0}", LineKind.Normal);
            return null;
        }

        private static IEnumerator Fps(Shell shell, Args args)
        {
            // With no argument the state flips. With an argument it turns on only for on, 1, true
            // or yes, so any other word, a typo included, turns it off.
            ShowFps = args.Count == 0 ? !ShowFps : args.Is(0, "on", "1", "true", "yes");
            shell.Print(ShowFps ? "The fps counter is on (top-left)." : "The fps counter is off.", LineKind.Normal);
            return null;
        }

        private static IEnumerator Version(Shell shell, Args args)
        {
            shell.Print("Bubble Shell 0.1.0", LineKind.Normal);
            string game = Application.version;
            // The BepInEx version is the version of the assembly that defines Chainloader.
            string bepinex = typeof(Chainloader).Assembly.GetName().Version.ToString();
            shell.Hint($"On-Together {game}, Unity {Application.unityVersion}, BepInEx {bepinex}");
            return null;
        }
    }
}
