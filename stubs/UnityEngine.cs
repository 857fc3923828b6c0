// Stand-in for UnityEngine (and UnityEngine.SceneManagement): plain classes with only the members the plug-in calls.
using System.Diagnostics;

namespace UnityEngine
{
    public class Object { public string name; }
    public sealed class GameObject : Object { public bool activeInHierarchy = true; }
    public class Component : Object { public GameObject gameObject = new GameObject(); }
    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }
    public class Transform : Component { }
    public sealed class Sprite : Object { }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Rect { public float width, height; }
    public struct Color { public float r, g, b, a; }

    /// <summary>A rectangle whose world point is its position plus the local point times lossyScale.</summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 sizeDelta, pivot, offsetMin, offsetMax;
        public Vector3 lossyScale = new Vector3(1f, 1f, 1f), position;
        /// <summary>
        /// rect is always sizeDelta here; in Unity only when the anchors coincide.
        /// </summary>
        public Rect rect => new Rect { width = sizeDelta.x, height = sizeDelta.y };
        /// <summary>
        /// Unity's TransformPoint also applies rotation; this one only scales and offsets.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => new Vector3(position.x + p.x * lossyScale.x, position.y + p.y * lossyScale.y, position.z + p.z * lossyScale.z);
    }

    public static class Mathf { public static float Ceil(float f) => (float)System.Math.Ceiling(f); }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { public bool IsValid() => true; }
    public static class SceneManager { public static Scene GetActiveScene() => new Scene(); }
}
