// Stand-in for the Unity engine (its Input System package): the mouse. The device is a stand-in
// that the host and tests move and press; each button answers the same however often it is read in
// one frame.
namespace UnityEngine.InputSystem
{
    public sealed class Mouse
    {
        public static Mouse current { get; set; } = new Mouse();

        public Vector2Control position { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();

        public void MoveTo(Vector2 screenPosition) => position.value = screenPosition;

        // Called by the engine loop at the end of each frame.
        internal void EndFrame()
        {
            leftButton.EndFrame();
            rightButton.EndFrame();
        }
    }

    public sealed class Vector2Control
    {
        internal Vector2 value;

        public Vector2 ReadValue() => value;
    }

    public sealed class ButtonControl
    {
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }

        public void Press()
        {
            if (isPressed)
                return;
            isPressed = true;
            wasPressedThisFrame = true;
        }

        public void Release()
        {
            if (!isPressed)
                return;
            isPressed = false;
            wasReleasedThisFrame = true;
        }

        internal void EndFrame()
        {
            wasPressedThisFrame = false;
            wasReleasedThisFrame = false;
        }
    }
}
