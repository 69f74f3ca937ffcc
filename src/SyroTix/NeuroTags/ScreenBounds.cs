using System;
using UnityEngine;

namespace SyroTix.NeuroTags
{
    /// <summary>
    /// Screen rectangle of a NeuroTag, normalized to 0..1 by camera pixel size, plus the target ID
    /// it belongs to.
    /// </summary>
    internal struct ScreenBounds
    {
        public UInt32 ID;
        public Vector2 center;
        public float width, height;

        /// Constructor from center, size and id
        private ScreenBounds(Vector2 Center, float Width, float Height, UInt32 id)
        {
            center = Center;
            width = Width;
            height = Height;
            ID = id;
        }

        /// <summary>
        /// A useful help to log a NeuroTag screen size and position
        /// </summary>
        /// <returns>a string that summarized the NeuroTag screen bounding box</returns>
        public override string ToString()
        {
            return string.Format("center.xy = {{ {0} {1} }} width,height = {{ {2} {3} }}", center.x, center.y, width, height);
        }

        /// compare as Bounding Box in normalized coordinate
        public bool IsEqual(ScreenBounds other)
        {
            // Each field is compared with Mathf.Approximately, so values that differ only by float
            // rounding still count as equal.
            if (!Mathf.Approximately(center.x, other.center.x)) return false;
            if (!Mathf.Approximately(center.y, other.center.y)) return false;
            if (!Mathf.Approximately(width, other.width)) return false;
            if (!Mathf.Approximately(height, other.height)) return false;
            return true;
        }

        /** Default ScreenBounds is 0 */
        public static ScreenBounds zero = new ScreenBounds() { center = Vector2.zero, width = 0.0f, height = 0.0f, ID = 0 };
    }

    /// contains all reference relative to a NeuroTag needed for rendering
    internal struct NeuroTagRendererData
    {
        public RectTransform rectTransform;
        public Renderer renderer;
        public Canvas canvas;
        public MeshFilter meshFilter;
        public GameObject gameObject;

        /// <summary>
        /// Any of these lookups may be null; a target can carry a RectTransform, a Renderer, both
        /// or neither.
        /// </summary>
        public NeuroTagRendererData(GameObject target)
        {
            rectTransform = target.GetComponent<RectTransform>();
            renderer = target.GetComponent<Renderer>();
            // Searches the parents as well, so UI elements nested under a Canvas find it.
            canvas = target.GetComponentInParent<Canvas>();
            meshFilter = target.GetComponent<MeshFilter>();
            gameObject = target;
        }
    }
}
