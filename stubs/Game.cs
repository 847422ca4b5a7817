// Stands in for the game's own classes that the plug-in reads and patches, so it can run outside
// the game. Only the members the plug-in (and the host example) use, in the global namespace as in
// the game; the game reacts only as far as the plug-in's jobs show it. Methods the plug-in patches
// are NoInlining, so a patch always takes effect.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Steamworks;
using TMPro;
using UnityEngine;

public class MonoSingleton<T> : MonoBehaviour where T : MonoBehaviour
{
    private static T _instance;

    public static T I => _instance != null ? _instance : (_instance = Object.FindAnyObjectByType<T>());
}

public class ScriptableSingleton<T> : ScriptableObject where T : ScriptableObject
{
    private static T _instance;

    public static T I => _instance != null ? _instance : (_instance = CreateInstance<T>());
}

public class GameSettings : ScriptableSingleton<GameSettings>
{
    // The animation states that stand for sitting, on land and in water.
    private List<int> _animationStates = new List<int> { 20, 21, 22, 23 };
    private List<int> _animationStatesWater = new List<int> { 30 };

    internal int SittingState(FocusType type, bool water) =>
        water ? _animationStatesWater[0] : _animationStates[(int)type % _animationStates.Count];
}

public class TaskManager
{
    /// True while the game's own inputs are held off: its chat box is typed in or a menu is open.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsCancelInputs()
    {
        var ui = UIManager.I;
        return ui != null && (ui.IsMenuOpen || (ui.MessageInput != null && ui.MessageInput.isFocused));
    }
}

/// Copies Unity's keys once a frame; the rest of the game reads these copies.
public class InputManager : MonoSingleton<InputManager>
{
    public bool EnterKeyDown { get; private set; }
    public bool EnterKeyUp { get; private set; }
    public bool IsMouseButton0Down { get; private set; }
    public bool IsSpaceKeyDown { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        // Enter is copied even while inputs are held off, since it sends what the chat box holds.
        EnterKeyDown = Input.GetKeyDown(KeyCode.Return);
        EnterKeyUp = Input.GetKeyUp(KeyCode.Return);
        IsMouseButton0Down = Input.GetMouseButtonDown(0);
        IsSpaceKeyDown = !TaskManager.IsCancelInputs() && Input.GetKeyDown(KeyCode.Space);
    }
}

public class UIManager : MonoSingleton<UIManager>
{
    public TMP_InputField MessageInput;
    public bool IsMenuOpen;

    // Enter gives the chat box the keys; typed there, Enter sends and Escape leaves it.
    private void Update()
    {
        var input = InputManager.I;
        if (input == null || MessageInput == null) return;
        if (!MessageInput.isFocused)
        {
            if (input.EnterKeyDown && !TaskManager.IsCancelInputs()) MessageInput.ActivateInputField();
            return;
        }
        foreach (var c in Input.inputString)
        {
            if (c == '\b' && MessageInput.text.Length > 0) MessageInput.text = MessageInput.text.Substring(0, MessageInput.text.Length - 1);
            else if (c >= ' ') MessageInput.text += c;
        }
        if (input.EnterKeyDown)
        {
            var channel = Object.FindAnyObjectByType<ChatChannel>();
            if (channel != null) channel.OnEnterPressed();
            MessageInput.DeactivateInputField();
        }
        else if (Input.GetKeyDown(KeyCode.Escape)) MessageInput.DeactivateInputField();
    }
}

/// The chat tab that is open: Enter posts what the chat box holds.
public class ChatChannel : MonoBehaviour
{
    public bool Islocal = true;
    public readonly List<string> Messages = new List<string>();

    public void OnEnterPressed()
    {
        var box = UIManager.I != null ? UIManager.I.MessageInput : null;
        if (box == null) return;
        var text = (box.text ?? "").Trim();
        box.text = "";
        if (text.Length == 0 || text.Length > 250) return;
        var me = Object.FindObjectsByType<PlayerController>(FindObjectsSortMode.None).FirstOrDefault(p => p.IsLocalPlayer);
        var name = me != null && me.PlayerNameText != null ? me.PlayerNameText.text : "?";
        Messages.Add((Islocal ? "[Local] " : "[Global] ") + name + ": " + text);
    }
}

public class DataManager : MonoSingleton<DataManager>
{
    public SettingsData SettingsData = new SettingsData();
}

public class SettingsData
{
    /// Each of the game's actions, with its key and its second key.
    public Dictionary<string, (KeyCode, KeyCode)> Keys = new Dictionary<string, (KeyCode, KeyCode)>();
}

public class LobbyManager : MonoSingleton<LobbyManager>
{
    public CSteamID CurrentLobby = CSteamID.Nil;
}

/// The network's clock while connected.
public class NetworkTicks : MonoBehaviour
{
    public double rtt;
    public int tickRate = 30;
    public double syncedPreciseTick;

    private void Update() => syncedPreciseTick += tickRate * Time.deltaTime;
}

/// A drawing surface; while active, a click paints a stroke.
public class QuadPainterGPU : MonoBehaviour
{
    public bool IsActive;
    public int Strokes;
    private Vector2 previousUV = new Vector2(-1f, -1f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!IsActive || InputManager.I == null || !InputManager.I.IsMouseButton0Down) return;
        var uv = new Vector2(Input.mousePosition.x / Screen.width, Input.mousePosition.y / Screen.height);
        Strokes++;
        previousUV = uv;
    }
}

public class PlayerController : MonoBehaviour
{
    public TMP_Text PlayerNameText;
    public ulong SteamId;
    public bool IsLocalPlayer;
    public int AnimationState;
}

public class PlayerMovement : MonoBehaviour
{
    public bool IsInWater;
}

public enum FocusType { Read, Write, Draw, Music }

/// Somewhere to sit and focus: a desk, a bench, ...
public class FocusActivity : MonoBehaviour
{
    public FocusType Type;
    /// A fixed seat, such as a bench.
    public bool IsSeatSpot;
    public PlayerController Occupant;
}

public class PlayerFocusController : MonoBehaviour
{
    public FocusActivity Current { get; private set; }
    public bool IsFocus => Current != null;

    public void StartFocus(FocusActivity activity)
    {
        var player = GetComponent<PlayerController>();
        Current = activity;
        activity.Occupant = player;
        transform.position = activity.transform.position;
        var movement = GetComponent<PlayerMovement>();
        player.AnimationState = GameSettings.I.SittingState(activity.Type, movement != null && movement.IsInWater);
    }

    public void StopFocus()
    {
        if (Current != null) Current.Occupant = null;
        Current = null;
        GetComponent<PlayerController>().AnimationState = 0;
    }

    // The stand-up key, which only your own player hears.
    private void Update()
    {
        if (IsFocus && GetComponent<PlayerController>().IsLocalPlayer && InputManager.I != null && InputManager.I.IsSpaceKeyDown) StopFocus();
    }
}

public class EmoteController : MonoBehaviour
{
    public List<string> Emotes = new List<string>();
    /// The last emote played, or -1.
    public int Playing = -1;

    public void PlayEmote(int index)
    {
        Playing = index;
        GetComponent<PlayerController>().AnimationState = 100 + index;
    }
}

/// Hears when the player leaves a trigger area.
public class PlayerAreaChecker : MonoBehaviour
{
    private void OnTriggerExit(Collider other) => Debug.Log("The area checker heard: left " + other.name);
}
