// Stand-in for Unity's Input System package (UnityEngine.InputSystem, .Controls, .UI): a keyboard
// whose keys the host presses for exactly one frame.
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        internal bool pressed;
        public bool wasPressedThisFrame => pressed;
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl tabKey { get; } = new KeyControl();
        public KeyControl enterKey { get; } = new KeyControl();
        public KeyControl numpadEnterKey { get; } = new KeyControl();

        /// <summary>Keys by the names the host types: tab, enter.</summary>
        internal static readonly Dictionary<string, KeyControl> ByName = new Dictionary<string, KeyControl>
        {
            ["tab"] = current.tabKey, ["enter"] = current.enterKey,
        };

        internal void EndFrame() => tabKey.pressed = enterKey.pressed = numpadEnterKey.pressed = false;

        /// <summary>The host presses a key; it counts for the next frame only.</summary>
        internal static void Press(KeyControl key) => key.pressed = true;
    }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : EventSystems.BaseInputModule { }
}
