// Stand-in for UnityEngine's Camera and CameraClearFlags: keeps its settings and draws nothing;
// WorldToScreenPoint is real perspective math on the fixed screen (Screen.width x Screen.height).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        static readonly List<Camera> cameras = new List<Camera>();

        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public float depth;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public int cullingMask = -1;
        public RenderTexture targetTexture;

        internal override void OnEngineAdded() => cameras.Add(this);
        internal override void OnEngineDestroyed() => cameras.Remove(this);

        bool Live => enabled && gameObject.activeInHierarchy;

        /// <summary>The first enabled camera on an active object (the game tags none).</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in cameras) if (c.Live) return c;
                return null;
            }
        }

        public static Camera[] allCameras => cameras.FindAll(c => c.Live).ToArray();
        public static int allCamerasCount => cameras.FindAll(c => c.Live).Count;

        /// <summary>Pixels from the bottom-left corner; z is the distance along the camera's forward.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 v = position - t.position;
            float x = Vector3.Dot(v, t.right), y = Vector3.Dot(v, t.up), z = Vector3.Dot(v, t.forward);
            float w = Screen.width, h = Screen.height;
            float f = 1f / (float)System.Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float nx = x * f / (z * (w / h)), ny = y * f / z;
            return new Vector3((nx + 1f) * 0.5f * w, (ny + 1f) * 0.5f * h, z);
        }
    }
}
