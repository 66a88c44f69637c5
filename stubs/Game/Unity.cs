// Stand-in for Unity (UnityEngine, UnityEngine.Rendering, UnityEngine.InputSystem) and Il2CppInterop's Pointer:
// only the members the mod calls. The math follows Unity's left-handed conventions (+Z forward, +Y up,
// Euler applied Z, X, Y); System.Numerics does the arithmetic.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using N = System.Numerics;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _next;
        // Each wrapped object stands for its own native object.
        public IntPtr Pointer { get; } = new IntPtr(0x10000 + 8 * ++_next);
    }
}

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3 : IFormattable
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public float magnitude => ((N.Vector3)this).Length();
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static implicit operator N.Vector3(Vector3 v) => new N.Vector3(v.x, v.y, v.z);
        public static implicit operator Vector3(N.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
        public override string ToString() => ToString("F2", null);
        /// <summary>
        /// The provider is ignored here and invariant culture is always used; Unity uses the given
        /// provider and falls back to invariant culture only when it is null.
        /// </summary>
        public string ToString(string format, IFormatProvider provider) =>
            "(" + string.Join(", ", new[] { x, y, z }.Select(f => f.ToString(format, CultureInfo.InvariantCulture))) + ")";
    }

    public struct Quaternion
    {
        private N.Quaternion _q;
        private Quaternion(N.Quaternion q) { _q = q; }
        private const float Deg = (float)(Math.PI / 180.0);
        public static Quaternion identity => new Quaternion(N.Quaternion.Identity);

        // Rotates about Z, then X, then Y, as Unity does.
        public static Quaternion Euler(float x, float y, float z) => new Quaternion(N.Quaternion.CreateFromYawPitchRoll(y * Deg, x * Deg, z * Deg));

        /// <summary>
        /// A zero forward vector gives NaN components here, whereas Unity returns the identity
        /// rotation for it.
        /// </summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            N.Vector3 f = N.Vector3.Normalize(forward);
            N.Vector3 r = N.Vector3.Normalize(N.Vector3.Cross(upwards, f));
            N.Vector3 u = N.Vector3.Cross(f, r);
            return new Quaternion(N.Quaternion.CreateFromRotationMatrix(new N.Matrix4x4(r.X, r.Y, r.Z, 0f, u.X, u.Y, u.Z, 0f, f.X, f.Y, f.Z, 0f, 0f, 0f, 0f, 1f)));
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => new Quaternion(N.Quaternion.Slerp(a._q, b._q, Mathf.Clamp01(t)));
        public static Quaternion Inverse(Quaternion q) => new Quaternion(N.Quaternion.Inverse(q._q));
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(a._q * b._q);
        public static Vector3 operator *(Quaternion q, Vector3 v) => N.Vector3.Transform(v, q._q);

        // Degrees in 0..360, such that Euler(eulerAngles) gives this rotation back.
        public Vector3 eulerAngles
        {
            get
            {
                Vector3 f = this * Vector3.forward, u = this * Vector3.up, r = this * new Vector3(1f, 0f, 0f);
                float Wrap(double rad) => (float)((rad / Deg % 360.0 + 360.0) % 360.0);
                return new Vector3(Wrap(Math.Asin(Mathf.Clamp(-f.y, -1f, 1f))), Wrap(Math.Atan2(f.x, f.z)), Wrap(Math.Atan2(r.y, u.y)));
            }
        }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Abs(float f) => Math.Abs(f);
    }

    public class Object : Il2CppObjectBase { }

    public class Component : Object
    {
        public Transform transform { get; internal set; }
        public T GetComponent<T>() where T : Component => transform.Components.OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>() where T : Component => transform.SelfAndDescendants().SelectMany(t => t.Components.OfType<T>()).ToArray();
    }

    public class MonoBehaviour : Component { }

    // A game object's place; it also holds the object's components, and Add attaches one.
    public class Transform : Component
    {
        internal readonly List<Component> Components = new List<Component>();
        private readonly List<Transform> _children = new List<Transform>();
        private readonly Transform _parent;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Transform(Transform parent = null)
        {
            transform = this;
            Components.Add(this);
            _parent = parent;
            parent?._children.Add(this);
        }

        public T Add<T>(T component) where T : Component
        {
            component.transform = this;
            Components.Add(component);
            return component;
        }

        internal IEnumerable<Transform> SelfAndDescendants() => _children.SelectMany(c => c.SelfAndDescendants()).Prepend(this);

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.rotation = rotation;
            this.position = position;
        }

        /// <summary>
        /// Points are moved and turned but never scaled, since this stub has no scale; Unity's
        /// TransformPoint also applies the transform's scale.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + rotation * p;
        public Vector3 InverseTransformPoint(Vector3 p) => Quaternion.Inverse(rotation) * (p - position);
    }

    public class Camera : Component
    {
        public float nearClipPlane = 0.3f;
    }

    public struct Bounds
    {
        public Vector3 center, extents;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        internal Vector3 extents;
        /// <summary>
        /// Bounds here are centred on the renderer's own position with extents fixed when it was
        /// built; in Unity they enclose the drawn geometry in world space.
        /// </summary>
        public Bounds bounds => new Bounds { center = transform.position, extents = extents };
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Only letters and function keys exist here, with numeric values unlike the Input System's Key
    /// enum, which also has digits, Space, modifiers and more.
    /// </summary>
    public enum Key
    {
        None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class Keyboard
    {
        /// <summary>
        /// Never null here; in the Input System, Keyboard.current is null while no keyboard is
        /// present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        // Keys pressed during the current frame; the stand-in game fills and clears it.
        internal readonly HashSet<Key> Pressed = new HashSet<Key>();
        public KeyControl this[Key key] => new KeyControl { wasPressedThisFrame = Pressed.Contains(key) };
    }

    public class KeyControl
    {
        public bool wasPressedThisFrame { get; internal set; }
    }
}
