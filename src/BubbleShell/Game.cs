using System;
using System.Collections.Generic;
using System.Linq;
using OnTogetherMods.Shared;
using Steamworks;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BubbleShell
{
    /// <summary>
    /// The one place that reads the game: who you are, who else is here, where things are, and how
    /// you are moved. What runs every frame is looked up at most once a second.
    /// </summary>
    internal static class Game
    {
        /// <summary>Where Desk Swarm says it is flying your desk, shared the way ShellLink shares.</summary>
        public const string DeskSwarmKey = "OnTogetherMods.DeskSwarm.Piloting"; // bool

        internal struct PlayerInfo
        {
            public PlayerController Player;
            public bool IsMe;
            public ulong SteamId;
            /// <summary>Rich text, safe to put in a line.</summary>
            public string Name;
            public string PlainName;
        }

        private static PlayerController _me;
        private static float _nextLookup;
        private static PlayerController _bodyOwner;
        private static Transform _body;
        private static float _nextBodyLookup;
        private static bool _standUp;

        public static PlayerController MyPlayer
        {
            get
            {
                // Unity's null check also notices a player destroyed when you left the world.
                if (_me == null && Time.unscaledTime >= _nextLookup)
                {
                    _nextLookup = Time.unscaledTime + 1f;
                    _me = Object.FindObjectsByType<PlayerController>(FindObjectsSortMode.None).FirstOrDefault(p => p.IsLocalPlayer);
                }
                return _me;
            }
        }

        public static bool InWorld => MyPlayer != null;
        public static PlayerMovement MyMovement => MyPlayer != null ? MyPlayer.GetComponent<PlayerMovement>() : null;
        public static PlayerFocusController MyFocus => MyPlayer != null ? MyPlayer.GetComponent<PlayerFocusController>() : null;

        /// <summary>Everyone in the world, you first; empty outside one.</summary>
        public static List<PlayerInfo> Players()
        {
            var me = MyPlayer;
            if (me == null) return new List<PlayerInfo>();
            return Object.FindObjectsByType<PlayerController>(FindObjectsSortMode.None)
                .Select(player =>
                {
                    // Without a name tag the Steam name stands in, made safe for rich text.
                    var name = PlayerNames.Of(player)
                               ?? PlayerNames.Plain(SteamFriends.GetFriendPersonaName(new CSteamID(player.SteamId)) ?? "?");
                    return new PlayerInfo { Player = player, IsMe = player == me, SteamId = player.SteamId, Name = name, PlainName = PlayerNames.WithoutTags(name) };
                })
                .OrderBy(p => p.IsMe ? 0 : 1).ToList();
        }

        /// <summary>Someone else by name: the exact name, else the one it starts, else the one holding it, case ignored.</summary>
        public static PlayerInfo? FindPlayer(string text, out string error)
        {
            error = null;
            var wanted = (text ?? "").Trim();
            var all = Players();
            var found = all.Where(p => string.Equals(p.PlainName, wanted, StringComparison.OrdinalIgnoreCase)).ToList();
            if (found.Count == 0) found = all.Where(p => p.PlainName.StartsWith(wanted, StringComparison.OrdinalIgnoreCase)).ToList();
            if (found.Count == 0) found = all.Where(p => p.PlainName.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            if (found.Count == 0) { error = $"Nobody here is called {wanted}. players shows who's here."; return null; }
            if (found.Count > 1) { error = $"That could be {string.Join(", ", found.Select(p => p.PlainName))}. Type more of the name."; return null; }
            if (found[0].IsMe) { error = "That's you!"; return null; }
            return found[0];
        }

        public static Transform Head(PlayerController player) => Bone(player, "Head");

        /// <summary>The body to scale: the parent of the player's "Armature", kept and searched again at most once a second.</summary>
        public static Transform ArmatureParent(PlayerController player)
        {
            if (player != _bodyOwner || (_body == null && Time.unscaledTime >= _nextBodyLookup))
            {
                _bodyOwner = player;
                _nextBodyLookup = Time.unscaledTime + 1f;
                var armature = Bone(player, "Armature");
                _body = armature != null ? armature.parent : null;
            }
            return _body;
        }

        private static Transform Bone(PlayerController player, string name) =>
            player == null ? null : player.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

        public static int AnimOf(PlayerController player) => player != null ? player.AnimationState : 0;

        /// <summary>The height of the ground below a point, within distance.</summary>
        public static bool Ground(Vector3 from, float distance, out float y)
        {
            y = 0;
            if (!Physics.Raycast(from, Vector3.down, out RaycastHit hit, distance, ~0, QueryTriggerInteraction.Ignore)) return false;
            y = hit.point.y;
            return true;
        }

        public static void Teleport(Vector3 position, float yaw)
        {
            var me = MyMovement;
            if (me == null) return;
            // The character controller would push back against a jump it didn't make itself.
            var controller = me.GetComponent<CharacterController>();
            var was = controller != null && controller.enabled;
            if (controller != null) controller.enabled = false;
            me.transform.position = position;
            me.transform.eulerAngles = new Vector3(0, yaw, 0);
            if (controller != null) controller.enabled = was;
        }

        /// <summary>Moves you seated, and the activity you sit at with you, keeping its place beside you.</summary>
        public static void MoveSeated(Vector3 position, float yaw)
        {
            var me = MyMovement;
            if (me == null) return;
            var seat = MyFocus != null ? MyFocus.Current : null;
            var from = me.transform.position;
            var turn = yaw - me.transform.eulerAngles.y;
            Teleport(position, yaw);
            if (seat == null) return;
            seat.transform.position = position + Turn(seat.transform.position - from, turn);
            var angles = seat.transform.eulerAngles;
            seat.transform.eulerAngles = new Vector3(angles.x, angles.y + turn, angles.z);
        }

        /// <summary>Turns about the vertical axis as a yaw does (clockwise seen from above).</summary>
        private static Vector3 Turn(Vector3 v, float degrees)
        {
            var r = degrees * Mathf.Deg2Rad;
            return new Vector3(v.x * Mathf.Cos(r) + v.z * Mathf.Sin(r), v.y, v.z * Mathf.Cos(r) - v.x * Mathf.Sin(r));
        }

        public static string WhyCantMove() => MyMovement == null ? "Join a world first." : null;

        public static string WhyCantMoveSeated()
        {
            if (MyMovement == null) return "Join a world first.";
            var seat = MyFocus != null ? MyFocus.Current : null;
            return seat != null && seat.IsSeatSpot
                ? $"You're at a seat spot ({seat.name.ToLowerInvariant()}), which can't come along. Stand up first."
                : null;
        }

        private static EmoteController Emotes => MyPlayer != null ? MyPlayer.GetComponent<EmoteController>() : null;

        public static int EmoteCount => Emotes != null ? Emotes.Emotes.Count : 0;

        /// <summary>Plays the emote at a 0-based index. A refusal, or null.</summary>
        public static string Emote(int index)
        {
            var emotes = Emotes;
            if (emotes == null) return "Your emotes aren't ready yet.";
            if (MyFocus != null && MyFocus.IsFocus) return "Stand up first: emotes play standing.";
            emotes.PlayEmote(index);
            return null;
        }

        /// <summary>Stands you up on the next frame, through the game's own stand-up key.</summary>
        public static void StandUp() => _standUp = true;

        /// <summary>True once for each StandUp: InputPatch hands it on as a press of Space.</summary>
        public static bool TakeStandUp()
        {
            var take = _standUp;
            _standUp = false;
            return take;
        }

        public static ChatChannel Channel => Object.FindAnyObjectByType<ChatChannel>();

        public static bool MenuOpen() => MonoSingleton<UIManager>.I != null && MonoSingleton<UIManager>.I.IsMenuOpen;

        /// <summary>True while the game's chat box has the keys.</summary>
        public static bool IsTyping()
        {
            var ui = MonoSingleton<UIManager>.I;
            return ui != null && ui.MessageInput != null && ui.MessageInput.isFocused;
        }

        public static bool KeysBusy() => TaskManager.IsCancelInputs();

        public static CSteamID Lobby => MonoSingleton<LobbyManager>.I != null ? MonoSingleton<LobbyManager>.I.CurrentLobby : CSteamID.Nil;

        public static bool IsHost => Lobby != CSteamID.Nil && SteamMatchmaking.GetLobbyOwner(Lobby) == SteamUser.GetSteamID();

        /// <summary>The network's clock, or null when not connected.</summary>
        public static NetworkTicks Ticks => Object.FindAnyObjectByType<NetworkTicks>();

        /// <summary>A name from outside, made safe to put in a line of the console.</summary>
        public static string ConsoleName(string name) => PlayerNames.ForText(name);

        public static bool DeskSwarmPiloting() => AppDomain.CurrentDomain.GetData(DeskSwarmKey) is bool piloting && piloting;
    }
}
