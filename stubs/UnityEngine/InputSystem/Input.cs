// Stand-in for Unity's Input System (UnityEngine.InputSystem): only the members FutureTrain's scripts call;
// the host presses keys and buttons, which read as pressed for the one frame that follows.
namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private int pressedFrame = -1;
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
        /// <summary>Not a Unity API: the host presses the button for the next frame.</summary>
        public void Press() => pressedFrame = Time.frameCount + 1;
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    public class InputControl<TValue>
    {
        private TValue value;
        public TValue ReadValue() => value;
        /// <summary>Not a Unity API: the host sets the value.</summary>
        public void Set(TValue newValue) => value = newValue;
    }

    public class Pointer
    {
        public InputControl<Vector2> position { get; } = new InputControl<Vector2>();
    }

    public class Mouse : Pointer
    {
        public static Mouse current { get; set; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
    }

    public class Keyboard
    {
        public static Keyboard current { get; set; } = new Keyboard();
        public ButtonControl escapeKey { get; } = new ButtonControl();
        public ButtonControl spaceKey { get; } = new ButtonControl();
        public ButtonControl digit1Key { get; } = new ButtonControl();
        public ButtonControl digit2Key { get; } = new ButtonControl();
    }
}
