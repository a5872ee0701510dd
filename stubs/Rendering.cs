// Stand-in for the Unity engine: renderers, sprites, textures, materials, particles and audio.
// The renderer and sound device are not rebuilt: these keep the state the scripts set and read
// back, and draw or play nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Renderers, sprites, textures, materials, particle systems and audio sources only store what
    /// scripts set. Bounds come from the transform and the sprite rectangle, and particle and audio
    /// timing is measured against Time.time.
    /// </summary>
    public class Renderer : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private int m_SortingOrder;
        [SerializeField] private string m_SortingLayerName = "Default";

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public int sortingOrder { get => m_SortingOrder; set => m_SortingOrder = value; }
        public string sortingLayerName { get => m_SortingLayerName; set => m_SortingLayerName = value; }

        // World bounds of the drawn area around the object's position.
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    /// <summary>
    /// Inherits the zero-size bounds at the object's position, while Unity's MeshRenderer bounds
    /// cover the mesh.
    /// </summary>
    public sealed class MeshRenderer : Renderer
    {
    }

    public enum SpriteMaskInteraction
    {
        None,
        VisibleInsideMask,
        VisibleOutsideMask
    }

    public sealed class SpriteRenderer : Renderer
    {
        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private SpriteMaskInteraction m_MaskInteraction;

        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Color color { get => m_Color; set => m_Color = value; }
        public SpriteMaskInteraction maskInteraction { get => m_MaskInteraction; set => m_MaskInteraction = value; }

        public override Bounds bounds
        {
            get
            {
                if (m_Sprite == null)
                    return base.bounds;
                Bounds local = m_Sprite.bounds;
                // Only the sprite's min and max corners are transformed, so under rotation the box
                // can be smaller than Unity's, which encloses the whole rotated sprite.
                Vector3 a = transform.TransformPoint(local.min);
                Vector3 b = transform.TransformPoint(local.max);
                Vector3 min = Vector3.Min(a, b);
                Vector3 max = Vector3.Max(a, b);
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }
    }

    public sealed class SpriteMask : Renderer
    {
        [SerializeField] private Sprite m_Sprite;

        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
    }

    public sealed class Sprite : Object
    {
        private Rect rect;
        private Vector2 pivot;
        private float pixelsPerUnit;

        // Size in world units with the pivot at the local origin.
        public Bounds bounds
        {
            get
            {
                Vector3 size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f);
                Vector3 center = new Vector3((0.5f - pivot.x) * size.x, (0.5f - pivot.y) * size.y, 0f);
                return new Bounds(center, size);
            }
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite
            {
                name = texture != null ? texture.name : string.Empty,
                rect = rect,
                pivot = pivot,
                pixelsPerUnit = pixelsPerUnit
            };
        }
    }

    public enum TextureFormat
    {
        RGBA32
    }

    public sealed class Texture2D : Object
    {
        private readonly Color[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public int width { get; }
        public int height { get; }

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;

        // Uploads to the graphics card in the engine; nothing to do here.
        public void Apply()
        {
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        private readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        private readonly HashSet<int> properties = new HashSet<int>();

        public Material(IEnumerable<int> propertyIds)
        {
            properties.UnionWith(propertyIds);
        }

        public Material(Material source)
        {
            name = source.name;
            properties.UnionWith(source.properties);
            foreach (KeyValuePair<int, float> pair in source.floats)
                floats[pair.Key] = pair.Value;
            foreach (KeyValuePair<int, Color> pair in source.colors)
                colors[pair.Key] = pair.Value;
        }

        public bool HasProperty(int id) => properties.Contains(id);

        public void SetFloat(int id, float value) => floats[id] = value;

        public void SetColor(int id, Color value) => colors[id] = value;
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color color, float time)
        {
            this.color = color;
            this.time = time;
        }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    [Serializable]
    public class Gradient
    {
        public GradientColorKey[] colorKeys = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
        StopEmitting
    }

    // Keeps the playing state and the main module's values; emits nothing.
    public sealed class ParticleSystem : Component
    {
        [SerializeField] private Color m_StartColor = Color.white;
        [SerializeField] private float m_StartLifetime = 1f;

        private Gradient startGradient;
        private bool playing;
        private bool emitting;
        private float stoppedAt;

        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;

            public MinMaxGradient(Color color)
            {
                this.color = color;
                gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                color = Color.white;
                this.gradient = gradient;
            }
        }

        public struct MinMaxCurve
        {
            public float constant;

            public MinMaxCurve(float constant)
            {
                this.constant = constant;
            }

            public float constantMax => constant;

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MainModule
        {
            private readonly ParticleSystem system;

            internal MainModule(ParticleSystem system)
            {
                this.system = system;
            }

            public MinMaxGradient startColor
            {
                get => system.startGradient != null ? new MinMaxGradient(system.startGradient) : new MinMaxGradient(system.m_StartColor);
                set
                {
                    system.startGradient = value.gradient;
                    system.m_StartColor = value.color;
                }
            }

            public MinMaxCurve startLifetime
            {
                get => new MinMaxCurve(system.m_StartLifetime);
                set => system.m_StartLifetime = value.constant;
            }
        }

        public MainModule main => new MainModule(this);

        public bool isPlaying => playing;
        public bool isEmitting => playing && emitting;

        /// <summary>
        /// withChildren is ignored, while Unity also plays child particle systems when it is true.
        /// </summary>
        public void Play(bool withChildren)
        {
            playing = true;
            emitting = true;
        }

        /// <summary>
        /// withChildren is ignored, unlike Unity, which also stops child systems when it is true.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            emitting = false;
            stoppedAt = Time.time;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                playing = false;
        }

        // Emitted particles live for the start lifetime after emission stops.
        public bool IsAlive(bool withChildren) => playing && (emitting || Time.time - stoppedAt < m_StartLifetime);
    }

    public sealed class AudioClip : Object
    {
        public AudioClip(string name, float length)
        {
            this.name = name;
            this.length = length;
        }

        public float length { get; }
    }

    // Keeps clip, volume, loop and the playing, paused and time state a real source would have.
    public sealed class AudioSource : Behaviour
    {
        [SerializeField] private AudioClip m_Clip;
        [SerializeField] private float m_Volume = 1f;
        [SerializeField] private bool m_Loop;
        [SerializeField] private bool m_PlayOnAwake = true;

        private bool playing;
        private bool paused;
        private float startedAt;
        private float pausedTime;

        public AudioClip clip { get => m_Clip; set => m_Clip = value; }
        public float volume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }
        public bool loop { get => m_Loop; set => m_Loop = value; }
        public bool playOnAwake { get => m_PlayOnAwake; set => m_PlayOnAwake = value; }

        public bool isPaused => playing && paused;

        public bool isPlaying
        {
            get
            {
                UpdateEnd();
                return playing && !paused;
            }
        }

        public float time
        {
            get
            {
                UpdateEnd();
                if (!playing)
                    return 0f;
                // Playback is measured with Time.time, so it slows and halts with Time.timeScale,
                // while Unity audio plays on at its own rate.
                float t = paused ? pausedTime : Time.time - startedAt;
                return m_Loop && m_Clip != null && m_Clip.length > 0f ? t % m_Clip.length : t;
            }
            set
            {
                pausedTime = value;
                startedAt = Time.time - value;
            }
        }

        // A clip that does not loop stops at its end.
        private void UpdateEnd()
        {
            if (playing && !paused && !m_Loop && (m_Clip == null || Time.time - startedAt >= m_Clip.length))
                playing = false;
        }

        public void Play()
        {
            playing = m_Clip != null;
            paused = false;
            startedAt = Time.time;
        }

        public void Stop()
        {
            playing = false;
            paused = false;
        }

        public void Pause()
        {
            if (!playing || paused)
                return;
            pausedTime = Time.time - startedAt;
            paused = true;
        }

        public void UnPause()
        {
            if (!playing || !paused)
                return;
            startedAt = Time.time - pausedTime;
            paused = false;
        }
    }
}
