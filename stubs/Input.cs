// Stand-in for Unity's Input System package (not its code): a keyboard and a mouse whose state
// the host sets before each frame.
namespace UnityEngine.InputSystem
{
    public class ButtonControl
    {
        internal bool held;
        private bool before;
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }

        internal void NextFrame()
        {
            wasPressedThisFrame = held && !before;
            isPressed = before = held;
        }
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }

    public class Keyboard
    {
        /// <summary>Null until the host plugs one in.</summary>
        public static Keyboard current { get; internal set; }
        public KeyControl wKey { get; } = new KeyControl();
        public KeyControl aKey { get; } = new KeyControl();
        public KeyControl sKey { get; } = new KeyControl();
        public KeyControl dKey { get; } = new KeyControl();
        public KeyControl spaceKey { get; } = new KeyControl();

        internal void NextFrame()
        {
            foreach (KeyControl key in new[] { wKey, aKey, sKey, dKey, spaceKey }) key.NextFrame();
        }
    }

    public class Mouse
    {
        /// <summary>Null until the host plugs one in.</summary>
        public static Mouse current { get; internal set; }
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public Vector2Control delta { get; } = new Vector2Control();

        internal void NextFrame(Vector2 movement)
        {
            leftButton.NextFrame();
            rightButton.NextFrame();
            delta.value = movement;
        }
    }
}
