using System;
using HarmonyLib;
using UnityEngine;

namespace BubbleShell
{
    /// <summary>
    /// The shell has to own the keyboard until it is closed, so while it holds the keys the
    /// game is told to cancel its own inputs.
    /// </summary>
    [HarmonyPatch(typeof(TaskManager), "IsCancelInputs")]
    internal static class CancelInputsPatch
    {
        /// <summary>
        /// This only ever forces true. When the shell does not hold the keys, the game's own answer
        /// stands.
        /// </summary>
        private static void Postfix(ref bool __result)
        {
            if (ShellWindow.HoldsKeys)
            {
                __result = true;
            }
        }
    }

    /// <summary>
    /// InputManager copies the keys once a frame and the game reads those copies. While the
    /// shell holds the keys, Enter is cleared in them so typing does not reach the game;
    /// while the mouse is over the window, the left click is cleared too. A pending stand-up
    /// is passed on as a press of Space.
    /// </summary>
    [HarmonyPatch(typeof(InputManager), "Update")]
    internal static class InputPatch
    {
        /// <summary>
        /// These setter delegates are built once, when the class is first used, so each frame's
        /// write is a plain call.
        /// </summary>
        private static readonly Action<InputManager, bool> SetEnterKeyDown = Setter("EnterKeyDown");
        private static readonly Action<InputManager, bool> SetEnterKeyUp = Setter("EnterKeyUp");
        private static readonly Action<InputManager, bool> SetMouse0Down = Setter("IsMouseButton0Down");

        /// <summary>
        /// This runs after the game copies this frame's keys, so the cleared values are the ones
        /// the game reads.
        /// </summary>
        private static void Postfix(InputManager __instance)
        {
            if (ShellWindow.HoldsKeys)
            {
                SetEnterKeyDown(__instance, false);
                SetEnterKeyUp(__instance, false);
            }
            if (ShellWindow.IsMouseOver)
            {
                SetMouse0Down(__instance, false);
            }
            // When this returns true, Space is reported as pressed for this frame only.
            if (Game.TakeStandUp())
            {
                __instance.IsSpaceKeyDown = true;
            }
        }

        private static Action<InputManager, bool> Setter(string property)
        {
            return (Action<InputManager, bool>)Delegate.CreateDelegate(
                typeof(Action<InputManager, bool>), AccessTools.PropertySetter(typeof(InputManager), property));
        }
    }

    /// <summary>
    /// An active painting surface does not paint while the mouse is over the window, and its
    /// last painted point is reset.
    /// </summary>
    [HarmonyPatch(typeof(QuadPainterGPU), "Update")]
    internal static class PaintPatch
    {
        private static readonly AccessTools.FieldRef<QuadPainterGPU, Vector2> PreviousUV =
            AccessTools.FieldRefAccess<QuadPainterGPU, Vector2>("previousUV");

        private static bool Prefix(QuadPainterGPU __instance)
        {
            if (__instance.IsActive && ShellWindow.IsMouseOver)
            {
                PreviousUV(__instance).x = -1f;
                // Returning false skips the painter's own Update for this frame.
                return false;
            }
            return true;
        }
    }
}
