// Stand-in for UnityEngine's Canvas, CanvasScaler and RectTransformUtility: draws nothing; a root
// screen-space-overlay canvas lays its RectTransform over the fixed screen (centre, size, scale) as
// Unity does, so screen points convert to canvas-local points with plain 2D math.
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder;
        public Camera worldCamera;

        public RenderMode renderMode
        {
            get => m_RenderMode;
            set { m_RenderMode = value; UpdateOverlayRect(); }
        }

        internal override void OnEngineAdded()
        {
            base.OnEngineAdded();
            UpdateOverlayRect();
        }

        /// <summary>A root overlay canvas covers the screen, scaled by its CanvasScaler.</summary>
        internal void UpdateOverlayRect()
        {
            if (m_RenderMode != RenderMode.ScreenSpaceOverlay || transform.parent != null) return;
            if (!(transform is RectTransform rt)) return;
            var scaler = GetComponent<UI.CanvasScaler>();
            float s = scaler != null ? scaler.ScaleFactor() : 1f;
            rt.localScale = new Vector3(s, s, s);
            rt.sizeDelta = new Vector2(Screen.width / s, Screen.height / s);
            rt.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The screen point in the rect's local plane (relative to its pivot). An overlay canvas's
        /// world space is screen pixels; a camera is not used here (the game's canvases are overlays).
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            Vector3 p = rect.worldToLocalMatrix.MultiplyPoint3x4(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            localPoint = new Vector2(p.x, p.y);
            return true;
        }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }

        ScaleMode m_UiScaleMode = ScaleMode.ConstantPixelSize;
        Vector2 m_ReferenceResolution = new Vector2(800f, 600f);
        float m_MatchWidthOrHeight;

        public ScaleMode uiScaleMode { get => m_UiScaleMode; set { m_UiScaleMode = value; Refresh(); } }
        public Vector2 referenceResolution { get => m_ReferenceResolution; set { m_ReferenceResolution = value; Refresh(); } }
        public float matchWidthOrHeight { get => m_MatchWidthOrHeight; set { m_MatchWidthOrHeight = value; Refresh(); } }

        /// <summary>Scale with screen size: a log-space blend of the width and height ratios.</summary>
        internal float ScaleFactor()
        {
            if (m_UiScaleMode != ScaleMode.ScaleWithScreenSize || m_ReferenceResolution.x <= 0f || m_ReferenceResolution.y <= 0f)
                return 1f;
            float logW = System.MathF.Log2(Screen.width / m_ReferenceResolution.x);
            float logH = System.MathF.Log2(Screen.height / m_ReferenceResolution.y);
            return System.MathF.Pow(2f, logW + (logH - logW) * m_MatchWidthOrHeight);
        }

        void Refresh()
        {
            var canvas = GetComponent<Canvas>();
            if (canvas != null) canvas.UpdateOverlayRect();
        }
    }
}
