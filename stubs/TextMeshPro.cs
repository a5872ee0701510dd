// Stand-in for the Unity engine (its TextMeshPro package): the text components keep the text,
// colour, size and layout values the scripts set and read back, and draw nothing.
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        Center,
        Left,
        Right,
        Top,
        Bottom
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis,
        Truncate
    }

    public sealed class TMP_FontAsset : Object
    {
    }

    public static class ShaderUtilities
    {
        /// <summary>
        /// These ids are fixed numbers here, whereas TextMeshPro takes them from
        /// Shader.PropertyToID for the outline properties.
        /// </summary>
        public static readonly int ID_OutlineWidth = 1;
        public static readonly int ID_OutlineColor = 2;
    }

    public abstract class TMP_Text : Behaviour, RectTransform.Owner
    {
        [SerializeField] private string m_text = string.Empty;
        [SerializeField] private Color m_fontColor = Color.white;
        [SerializeField] private float m_fontSize = 36f;
        [SerializeField] private TextAlignmentOptions m_textAlignment = TextAlignmentOptions.Left;
        [SerializeField] private bool m_enableWordWrapping = true;
        [SerializeField] private TextOverflowModes m_overflowMode;
        [SerializeField] private TMP_FontAsset m_fontAsset;
        [SerializeField] private Material m_sharedMaterial;

        private Material instanceMaterial;
        private Bounds meshBounds;

        public string text { get => m_text; set => m_text = value ?? string.Empty; }
        public Color color { get => m_fontColor; set => m_fontColor = value; }
        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
        public TextAlignmentOptions alignment { get => m_textAlignment; set => m_textAlignment = value; }
        public bool enableWordWrapping { get => m_enableWordWrapping; set => m_enableWordWrapping = value; }
        public TextOverflowModes overflowMode { get => m_overflowMode; set => m_overflowMode = value; }
        public TMP_FontAsset font { get => m_fontAsset; set => m_fontAsset = value; }

        public RectTransform rectTransform => (RectTransform)transform;

        public Material fontSharedMaterial
        {
            get => m_sharedMaterial ??= new Material(new[] { ShaderUtilities.ID_OutlineWidth, ShaderUtilities.ID_OutlineColor });
            set => m_sharedMaterial = value;
        }

        public Material fontMaterial
        {
            get => instanceMaterial ??= new Material(fontSharedMaterial);
            set => instanceMaterial = value;
        }

        // The local bounds of the laid-out text, as of the last mesh update: an estimate of about
        // half an em per character on one line, nothing drawn.
        public Bounds textBounds => meshBounds;

        /// <summary>
        /// Only sets an estimated box here, whereas TextMeshPro lays out the text and rebuilds its
        /// mesh.
        /// </summary>
        public void ForceMeshUpdate()
        {
            if (string.IsNullOrEmpty(m_text))
            {
                meshBounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }

            float em = m_fontSize * 0.1f;
            meshBounds = new Bounds(Vector3.zero, new Vector3(m_text.Length * em * 0.5f, em, 0f));
        }

        /// <summary>
        /// Does nothing in this stub, whereas TextMeshPro recomputes the mesh padding from the
        /// material.
        /// </summary>
        public void UpdateMeshPadding()
        {
        }

        public void SetMaterialDirty()
        {
        }
    }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMeshPro : TMP_Text
    {
    }
}
