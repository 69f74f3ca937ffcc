using UnityEngine;

namespace SyroTix.Utility
{
    internal static class RectTransformExtensions
    {
        /// <summary>
        /// Whether a corner of the rectangle falls on the screen, seen through the camera, or in
        /// screen pixels when the camera is null (overlay canvas).
        /// </summary>
        public static bool IsVisibleFrom(this RectTransform rectTransform, Camera camera)
        {
            Vector3[] corners = new Vector3[4];
            rectTransform.GetWorldCorners(corners);
            foreach (var corner in corners)
            {
                Vector3 point = camera != null ? camera.WorldToScreenPoint(corner) : corner;
                if (point.x >= 0 && point.x <= Screen.width && point.y >= 0 && point.y <= Screen.height && (camera == null || point.z > 0))
                    return true;
            }
            return false;
        }
    }
}
