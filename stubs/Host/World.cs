/*
 * Build makes one root object that carries the game's managers, key bindings, chat, network ticks
 * and a whiteboard, signs Pip in and opens a lobby through Steamworks calls, then adds the ground,
 * a trigger box, four focus activities and three players. Only Pip is local; Mira sits in the
 * armchair and owns the lobby. Leave destroys that root, and Build may run again after it, as the
 * host's :join directive does.
 */
using Steamworks;
using TMPro;
using UnityEngine;

namespace Host;

/// A small world, as the game would load one: you and two others, a lobby, places to sit, a trigger
/// area, the ground, emotes, chat, the network's ticks and the game's key settings.
public static class World
{
    public const ulong Me = 1001, Mira = 1002, Juniper = 1003;
    public static readonly CSteamID Lobby = new(900001);

    public static GameObject Root { get; private set; }

    /// The game's font: its name tags', and the one a new text object gets.
    public static readonly TMP_FontAsset GameFont = ScriptableObject.CreateInstance<TMP_FontAsset>();

    public static void Build()
    {
        GameFont.name = "Game Font";
        TMP_Settings.defaultFontAsset = GameFont;
        Root = new GameObject("World");
        // The game's managers; InputManager first, so the rest read this frame's keys.
        Root.AddComponent<InputManager>();
        var ui = Root.AddComponent<UIManager>();
        ui.MessageInput = Child("ChatBox", Root).AddComponent<TMP_InputField>();
        var keys = Root.AddComponent<DataManager>().SettingsData.Keys;
        keys["Interact"] = (KeyCode.E, KeyCode.None);
        keys["Jump"] = (KeyCode.Space, KeyCode.None);
        keys["Chat"] = (KeyCode.Return, KeyCode.KeypadEnter);
        keys["Emote wheel"] = (KeyCode.T, KeyCode.None);
        Root.AddComponent<ChatChannel>();
        var ticks = Root.AddComponent<NetworkTicks>();
        ticks.rtt = 0.045;
        Child("Whiteboard", Root).AddComponent<QuadPainterGPU>().IsActive = true;

        SteamUser.SignIn(new CSteamID(Me), "Pip");
        SteamMatchmaking.CreateLobby(Lobby, 8);
        SteamMatchmaking.SetLobbyData(Lobby, "Name", "Cozy <b>Study</b> Room");
        SteamMatchmaking.SetLobbyData(Lobby, "public", "t");
        Root.AddComponent<LobbyManager>().CurrentLobby = Lobby;

        Box("Ground", new Vector3(0, -0.5f, 0), new Vector3(400, 1, 400), false);
        // The reading corner, around the desk.
        Box("Reading Corner", new Vector3(3, 1, 2), new Vector3(6, 3, 6), true);
        Activity("Desk", FocusType.Write, new Vector3(3, 0, 2), false);
        Activity("Bench", FocusType.Read, new Vector3(12, 0.5f, 5), true);
        var armchair = Activity("Armchair", FocusType.Read, new Vector3(-4, 0.4f, -3), false);
        Activity("Easel", FocusType.Draw, new Vector3(8, 0, -6), false);

        var pip = Player("Pip", "Pip", Me, new Vector3(0, 0, 0), true);
        pip.gameObject.AddComponent<PlayerAreaChecker>();
        pip.gameObject.AddComponent<EmoteController>().Emotes.AddRange(new[] { "wave", "dance", "clap", "cheer", "laugh", "shrug", "bow", "heart" });
        var mira = Player("<color=#FF88AA>Mira</color> <b>✿", "Mira", Mira, new Vector3(-4, 0.4f, -3), false);
        mira.GetComponent<PlayerFocusController>().StartFocus(armchair);
        Player("Juniper", "Juniper", Juniper, new Vector3(-6, 0, 8), false).transform.eulerAngles = new Vector3(0, 90, 0);
        SteamMatchmaking.SetLobbyOwner(Lobby, new CSteamID(Mira));
    }

    public static void Leave()
    {
        Object.Destroy(Root);
        Root = null;
    }

    private static GameObject Child(string name, GameObject parent)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    private static void Box(string name, Vector3 center, Vector3 size, bool trigger)
    {
        var box = Child(name, Root).AddComponent<BoxCollider>();
        box.transform.position = center;
        box.size = size;
        box.isTrigger = trigger;
    }

    private static FocusActivity Activity(string name, FocusType type, Vector3 at, bool seatSpot)
    {
        var activity = Child(name, Root).AddComponent<FocusActivity>();
        activity.transform.position = at;
        activity.Type = type;
        activity.IsSeatSpot = seatSpot;
        return activity;
    }

    private static PlayerController Player(string name, string steamName, ulong id, Vector3 at, bool local)
    {
        var body = Child("Player " + id, Root);
        body.transform.position = at;
        var capsule = body.AddComponent<CharacterController>();
        capsule.radius = 0.4f;
        capsule.height = 1.8f;
        capsule.center = new Vector3(0, 0.9f, 0);
        body.AddComponent<PlayerMovement>();
        body.AddComponent<PlayerFocusController>();
        var player = body.AddComponent<PlayerController>();
        player.SteamId = id;
        player.IsLocalPlayer = local;
        var tag = Child("NameTag", body).AddComponent<TextMeshProUGUI>();
        tag.text = name;
        tag.font = GameFont;
        player.PlayerNameText = tag;
        Child("Head", Child("Armature", Child("Model", body)));
        SteamFriends.Meet(new CSteamID(id), steamName);
        if (!local) SteamMatchmaking.Join(Lobby, new CSteamID(id));
        return player;
    }
}
