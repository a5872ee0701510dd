/*
 * Samples the mouse each frame through the Input System and stores its screen position, its
 * position projected onto a fixed world Z plane, and the left and right button states, all exposed
 * as read-only properties. A single instance is kept in the static Instance, and any extra copy
 * destroys its GameObject. The hit-test helpers use the stored 2D world position, returning false
 * or null when there is no mouse or camera.
 */
using UnityEngine;
using UnityEngine.InputSystem;

public class Cursor2D : MonoBehaviour
{
    public static Cursor2D Instance { get; private set; }

    [Header("Camera")]
    [SerializeField] private Camera targetCamera;
    [Tooltip("Если true и Target Camera не назначена, берётся Camera.main.")]
    [SerializeField] private bool useMainCameraFallback = true;

    [Header("World Plane")]
    [Tooltip("Z-плоскость мира, на которую переводится курсор.")]
    [SerializeField] private float worldPlaneZ = 0f;

    [Header("Debug")]
    [SerializeField] private bool hasMouse;
    [SerializeField] private Vector2 screenPosition;
    [SerializeField] private Vector3 worldPosition;
    [SerializeField] private Vector2 worldPosition2D;

    [SerializeField] private bool leftPressedThisFrame;
    [SerializeField] private bool leftReleasedThisFrame;
    [SerializeField] private bool leftHeld;

    [SerializeField] private bool rightPressedThisFrame;
    [SerializeField] private bool rightReleasedThisFrame;
    [SerializeField] private bool rightHeld;

    public bool HasMouse => hasMouse;

    public Vector2 ScreenPosition => screenPosition;
    public Vector3 WorldPosition => worldPosition;
    public Vector2 WorldPosition2D => worldPosition2D;

    public bool LeftPressedThisFrame => leftPressedThisFrame;
    public bool LeftReleasedThisFrame => leftReleasedThisFrame;
    public bool LeftHeld => leftHeld;

    public bool RightPressedThisFrame => rightPressedThisFrame;
    public bool RightReleasedThisFrame => rightReleasedThisFrame;
    public bool RightHeld => rightHeld;

    /// <summary>
    /// The camera is resolved on each read, so reassigning targetCamera or changing the main camera
    /// takes effect on the next Refresh.
    /// </summary>
    public Camera Camera
    {
        get
        {
            if (targetCamera != null)
                return targetCamera;

            if (useMainCameraFallback)
                return Camera.main;

            return null;
        }
    }

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            // The whole GameObject is destroyed, not just this component, so anything else on that
            // object goes with it.
            Destroy(gameObject);
            return;
        }

        Instance = this;
    }

    private void Update()
    {
        // Components whose Update runs before this one in a frame read the previous frame's
        // positions unless they call Refresh themselves.
        Refresh();
    }

    public void Refresh()
    {
        Mouse mouse = Mouse.current;
        hasMouse = mouse != null;

        if (!hasMouse)
        {
            // Positions keep their last values here; TryGetWorldPosition returns false through
            // hasMouse, so callers do not treat them as current.
            ClearInputState();
            return;
        }

        screenPosition = mouse.position.ReadValue();

        Camera cam = Camera;

        if (cam != null)
        {
            // ScreenToWorldPoint takes z as a distance from the camera. A camera at z -10 and
            // worldPlaneZ 0 gives 10, which places the point on the plane for a camera facing
            // along Z.
            float planeDistance = Mathf.Abs(worldPlaneZ - cam.transform.position.z);
            worldPosition = cam.ScreenToWorldPoint(new Vector3(screenPosition.x, screenPosition.y, planeDistance));
            // Z is set explicitly so the stored point sits exactly on the plane.
            worldPosition.z = worldPlaneZ;
            // Without a camera the world positions are not updated and keep older values.
            worldPosition2D = worldPosition;
        }

        leftPressedThisFrame = mouse.leftButton.wasPressedThisFrame;
        leftReleasedThisFrame = mouse.leftButton.wasReleasedThisFrame;
        leftHeld = mouse.leftButton.isPressed;

        rightPressedThisFrame = mouse.rightButton.wasPressedThisFrame;
        rightReleasedThisFrame = mouse.rightButton.wasReleasedThisFrame;
        rightHeld = mouse.rightButton.isPressed;
    }

    private void ClearInputState()
    {
        leftPressedThisFrame = false;
        leftReleasedThisFrame = false;
        leftHeld = false;

        rightPressedThisFrame = false;
        rightReleasedThisFrame = false;
        rightHeld = false;
    }

    public bool TryGetWorldPosition(out Vector2 position)
    {
        position = worldPosition2D;
        // The out value is assigned even when false is returned, so callers must check the result
        // before using it.
        return hasMouse && Camera != null;
    }

    public bool IsOver(Collider2D collider)
    {
        if (collider == null)
            return false;

        Vector2 position;
        if (!TryGetWorldPosition(out position))
            return false;

        return collider.OverlapPoint(position);
    }

    public Collider2D OverlapPoint(LayerMask layerMask)
    {
        Vector2 position;
        if (!TryGetWorldPosition(out position))
            return null;

        // Returns one collider on the given layers under the cursor, or null; when several
        // overlap, Physics2D chooses which one is returned.
        return Physics2D.OverlapPoint(position, layerMask);
    }
}
