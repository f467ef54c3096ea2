// Stand-ins for the small libraries the game ships: TextMeshPro (TMPro), HDRP's light data and
// material check, the Input System's keyboard and actions, and uGUI's Image.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TMPro
{
    public class TMP_InputField : Behaviour
    {
        public string text = "";
        public bool isFocused { get; private set; }
        public void ActivateInputField() => isFocused = true;
        public void DeactivateInputField(bool clearSelection = false) => isFocused = false;
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public class HDAdditionalLightData : MonoBehaviour
    {
        public float intensity, range = 10f;
    }
    public static class HDMaterial { public static void ValidateMaterial(Material m) { } }
}

namespace UnityEngine.InputSystem
{
    public class KeyControl
    {
        internal int pressedFrame = -1;
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
    }
    /// <summary>Keys the host presses for one frame (Press, then the next frame sees it).</summary>
    public class Keyboard
    {
        /// <summary>
        /// Always the same keyboard here. The Input System gives null when no keyboard is present.
        /// </summary>
        public static Keyboard current { get; } = new();
        public readonly KeyControl eKey = new(), escapeKey = new(), tabKey = new();
        public void Press(KeyControl k) => k.pressedFrame = Time.frameCount + 1;
    }
    public class InputBinding { public string path; }
    public class InputAction
    {
        public string name;
        public readonly List<InputBinding> bindings = new();
        internal int pressedFrame = -1;
        public InputAction(string name, string binding) { this.name = name; bindings.Add(new InputBinding { path = binding }); }
        public struct CallbackContext { }
            public bool WasPressedThisFrame() => pressedFrame == Time.frameCount;
        /// <summary>The host presses it for the next frame.</summary>
        public void Press() => pressedFrame = Time.frameCount + 1;
    }
    public class InputActionAsset
    {
        public readonly List<InputAction> actions = new();
        /// <summary>
        /// Matches the name exactly. The Input System's lookup ignores case and also accepts
        /// "map/action" names.
        /// </summary>
        public InputAction FindAction(string name, bool throwIfNotFound = false) =>
            actions.Find(a => a.name == name) ?? (throwIfNotFound ? throw new ArgumentException(name) : null);
    }
    public class PlayerInput : MonoBehaviour { public InputActionAsset actions = new(); }
    public static class InputActionRebindingExtensions
    {
        public static string GetBindingDisplayString(this InputAction a, int index) =>
            a.bindings[index].path.Substring(a.bindings[index].path.LastIndexOf('/') + 1).ToUpperInvariant();
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour { public Sprite sprite; public Color color = Color.white; }
}

namespace UnityEngine.Events
{
    public class UnityEvent<T>
    {
        private readonly List<Action<T>> _calls = new();
        public void AddListener(Action<T> a) => _calls.Add(a);
        public void Invoke(T arg) { foreach (var c in _calls.ToArray()) c(arg); }
    }
}
