// Stand-in for the Unity engine: 2D colliders, point queries and the orthographic camera.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Point queries test the active, enabled colliders of each live object registered with
    /// EngineLoop, and the camera maps between screen pixels and world points.
    /// </summary>
    public abstract class Collider2D : Behaviour
    {
        // A disabled collider or one on an inactive object never overlaps.
        public bool OverlapPoint(Vector2 point) => isActiveAndEnabled && ContainsPoint(point);

        protected abstract bool ContainsPoint(Vector2 point);

        public abstract Bounds bounds { get; }
    }

    public sealed class BoxCollider2D : Collider2D
    {
        [SerializeField] private Vector2 m_Size = new Vector2(1f, 1f);
        [SerializeField] private Vector2 m_Offset;

        public Vector2 size { get => m_Size; set => m_Size = value; }
        public Vector2 offset { get => m_Offset; set => m_Offset = value; }

        protected override bool ContainsPoint(Vector2 point)
        {
            Vector3 local = transform.InverseTransformPoint(new Vector3(point.x, point.y, transform.position.z));
            return System.Math.Abs(local.x - m_Offset.x) <= m_Size.x * 0.5f &&
                   System.Math.Abs(local.y - m_Offset.y) <= m_Size.y * 0.5f;
        }

        public override Bounds bounds
        {
            get
            {
                Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                Vector3 max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
                for (int i = 0; i < 4; i++)
                {
                    Vector3 corner = new Vector3(
                        m_Offset.x + ((i & 1) == 0 ? -0.5f : 0.5f) * m_Size.x,
                        m_Offset.y + ((i & 2) == 0 ? -0.5f : 0.5f) * m_Size.y,
                        0f);
                    Vector3 world = transform.TransformPoint(corner);
                    min = Vector3.Min(min, world);
                    max = Vector3.Max(max, world);
                }

                return new Bounds((min + max) * 0.5f, max - min);
            }
        }
    }

    public struct LayerMask
    {
        public int value;

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }

    public static class Physics2D
    {
        public static Collider2D[] OverlapPointAll(Vector2 point)
        {
            List<Collider2D> result = new List<Collider2D>();
            foreach (GameObject go in EngineLoop.LiveObjects())
            {
                if (!go.activeInHierarchy)
                    continue;
                foreach (Component c in go.components)
                {
                    if (c is Collider2D collider && collider.OverlapPoint(point))
                        result.Add(collider);
                }
            }

            return result.ToArray();
        }

        // Every object is on the default layer 0, so a mask selects it when its first bit is set.
        public static Collider2D OverlapPoint(Vector2 point, int layerMask)
        {
            // Takes the first hit in registry order, while Unity returns the overlapping collider
            // with the lowest Z.
            if ((layerMask & 1) == 0)
                return null;
            Collider2D[] all = OverlapPointAll(point);
            return all.Length > 0 ? all[0] : null;
        }
    }

    public sealed class Camera : Behaviour
    {
        [SerializeField] private bool m_Orthographic = true;
        [SerializeField] private float m_OrthographicSize = 5f;
        [SerializeField] private float m_FieldOfView = 60f;

        // The first active, enabled camera.
        public static Camera main
        {
            // Tags are ignored here, while Unity picks the first enabled camera tagged MainCamera.
            get
            {
                foreach (GameObject go in EngineLoop.LiveObjects())
                {
                    Camera camera = go.GetComponent<Camera>();
                    if (camera != null && camera.isActiveAndEnabled)
                        return camera;
                }

                return null;
            }
        }

        /// <summary>
        /// The screen size is fixed, while Unity reports the size of the camera's real render
        /// target.
        /// </summary>
        public int pixelWidth => 1920;
        public int pixelHeight => 1080;

        public bool orthographic { get => m_Orthographic; set => m_Orthographic = value; }
        public float orthographicSize { get => m_OrthographicSize; set => m_OrthographicSize = value; }
        public float fieldOfView { get => m_FieldOfView; set => m_FieldOfView = value; }
        public float aspect => (float)pixelWidth / pixelHeight;

        // Screen pixels (origin bottom left) and depth in front of the camera to a world point.
        public Vector3 ScreenToWorldPoint(Vector3 screen)
        {
            // Projects orthographically even when orthographic is false, unlike Unity, which then
            // projects in perspective.
            float halfHeight = m_OrthographicSize;
            float halfWidth = halfHeight * aspect;
            Vector3 local = new Vector3(
                (screen.x / pixelWidth * 2f - 1f) * halfWidth,
                (screen.y / pixelHeight * 2f - 1f) * halfHeight,
                screen.z);
            return transform.position + transform.rotation * local;
        }

        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (world - transform.position);
            float halfHeight = m_OrthographicSize;
            float halfWidth = halfHeight * aspect;
            return new Vector3(
                (local.x / halfWidth + 1f) * 0.5f * pixelWidth,
                (local.y / halfHeight + 1f) * 0.5f * pixelHeight,
                local.z);
        }
    }
}
