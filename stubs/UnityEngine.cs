// Stand-in for the Unity engine (UnityEngine), not part of the plug-in: only the members that the
// plug-in and the example call. Unity's order of life is kept: Awake, then OnEnable, when an active
// object gets a component or an inactive one is first activated; Start before the first Update;
// OnDestroy on Destroy. Objects read from a bundle are assets and never wake. Its own API, in place
// of the engine's frame loop and keyboard: Time.Advance runs one frame, Input.Hold and Input.Press
// set keys for the next frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

#pragma warning disable CS0660, CS0661

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> s_live = new List<Object>();
        internal bool m_destroyed;

        public Object()
        {
            s_live.Add(this);
        }

        public virtual string name { get; set; } = string.Empty;

        // A destroyed object equals null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aIsNull = a is null || a.m_destroyed;
            bool bIsNull = b is null || b.m_destroyed;
            return aIsNull || bIsNull ? aIsNull && bIsNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Instantiate(original, position, rotation, null);

        // Copies the whole hierarchy, points references that lead inside it at the copies, then
        // wakes the copy.
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            // Only a GameObject can be copied in this stub, since the cast throws for anything
            // else; Unity also accepts a component and returns the matching component on a copy of
            // its whole object.
            GameObject source = (GameObject)(Object)original;
            Dictionary<Object, Object> copies = new Dictionary<Object, Object>();
            GameObject copy = source.CopyTree(copies);
            copy.name = source.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in copies)
            {
                if (pair.Key is Component component && !(component is Transform))
                    CopyFields(component, (Component)pair.Value, copies);
            }

            copy.transform.parent = parent;
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.Wake();
            return (T)(Object)copy;
        }

        // Unity copies what it serializes: public fields; delegates are not serialized.
        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> copies)
        {
            // Each public, non-delegate field is copied by reference, so the original and the copy
            // share any plain class or array value; Unity builds new values for serialized classes
            // and arrays, and also copies private fields marked SerializeField, which this stub
            // leaves at their defaults.
            foreach (FieldInfo field in from.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (typeof(Delegate).IsAssignableFrom(field.FieldType))
                    continue;
                object value = field.GetValue(from);
                if (value is Object reference && copies.TryGetValue(reference, out Object mapped))
                    value = mapped;
                field.SetValue(to, value);
            }
        }

        /// <summary>
        /// Destruction is immediate here: OnDestroy runs, and the object compares equal to null and
        /// leaves the live list at once, whereas Unity destroys it only after the current frame's
        /// updates.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null)
                return;

            if (obj is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform.m_children.ToArray())
                    Destroy(child.gameObject);
                foreach (Component component in gameObject.m_components.ToArray())
                    Destroy(component);
                gameObject.transform.parent = null;
            }
            else if (obj is Component component)
            {
                (component as MonoBehaviour)?.Remove();
                component.gameObject.m_components.Remove(component);
            }

            obj.m_destroyed = true;
            s_live.Remove(obj);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_isAsset;
        private bool m_activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { m_gameObject = this };
        }

        public Transform transform { get; }

        public bool activeSelf => m_activeSelf;

        internal bool activeInHierarchy => m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Deactivating only clears the flag, and no OnDisable is called, unlike Unity; activating
        /// again calls OnEnable on the woken behaviours, and Awake only on those that never had it.
        /// </summary>
        public void SetActive(bool value)
        {
            if (m_activeSelf == value)
                return;
            m_activeSelf = value;
            if (value)
                Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType, true);
            Attach(component);
            if (activeInHierarchy && !m_isAsset)
                (component as MonoBehaviour)?.Enable();
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        internal Component GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
                return;
            found.AddRange(m_components.OfType<T>());
            foreach (Transform child in transform.m_children)
                child.gameObject.Collect(found, includeInactive);
        }

        private void Attach(Component component)
        {
            component.m_gameObject = this;
            m_components.Add(component);
        }

        internal void Wake()
        {
            if (!activeInHierarchy || m_isAsset)
                return;
            foreach (Component component in m_components.ToArray())
                (component as MonoBehaviour)?.Enable();
            foreach (Transform child in transform.m_children.ToArray())
                child.gameObject.Wake();
        }

        internal GameObject CopyTree(Dictionary<Object, Object> copies)
        {
            GameObject copy = new GameObject(name) { m_activeSelf = m_activeSelf };
            copies[this] = copy;
            copies[transform] = copy.transform;
            copy.transform.m_localPosition = transform.m_localPosition;
            copy.transform.rotation = transform.rotation;
            copy.transform.localScale = transform.localScale;
            foreach (Component component in m_components)
            {
                Component clone = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.Attach(clone);
                copies[component] = clone;
            }

            foreach (Transform child in transform.m_children)
            {
                GameObject childCopy = child.gameObject.CopyTree(copies);
                childCopy.transform.parent = copy.transform;
                childCopy.transform.m_localPosition = child.m_localPosition;
            }

            return copy;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;

        public Transform transform => m_gameObject.transform;

        public override string name
        {
            get => m_gameObject.name;
            set => m_gameObject.name = value;
        }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition;
        private Transform m_parent;

        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);

        // A child's world position is its parent's plus its own local one.
        public Vector3 position
        {
            // Only the translation is inherited: unlike Unity, the parent's rotation and scale do
            // not turn or stretch the child's local offset.
            get => m_parent == null ? m_localPosition : m_parent.position + m_localPosition;
            set => m_localPosition = m_parent == null ? value : value - m_parent.position;
        }

        // Setting the parent keeps the world position, as Unity does.
        public Transform parent
        {
            get => m_parent;
            set
            {
                Vector3 world = position;
                m_parent?.m_children.Remove(this);
                m_parent = value;
                m_parent?.m_children.Add(this);
                position = world;
            }
        }

        /// <summary>
        /// Only direct children match, by exact name; Unity's Find also takes a path such as a/b
        /// through grandchildren.
        /// </summary>
        public Transform Find(string name) => m_children.FirstOrDefault(child => child.name == name);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field here: setting it calls neither OnEnable nor OnDisable as Unity's property
        /// does, and only makes RunFrame skip Start and Update for the behaviour.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly List<MonoBehaviour> s_awake = new List<MonoBehaviour>();
        private static readonly List<Invocation> s_invocations = new List<Invocation>();
        private bool m_isAwake;
        private bool m_started;

        public void Invoke(string methodName, float time) => InvokeRepeating(methodName, time, 0f);

        public void InvokeRepeating(string methodName, float time, float repeatRate)
            => s_invocations.Add(new Invocation { Target = this, Method = methodName, Due = Time.time + time, Rate = repeatRate });

        public void CancelInvoke() => s_invocations.RemoveAll(call => ReferenceEquals(call.Target, this));

        public void CancelInvoke(string methodName)
            => s_invocations.RemoveAll(call => ReferenceEquals(call.Target, this) && call.Method == methodName);

        internal void Enable()
        {
            if (!m_isAwake)
            {
                m_isAwake = true;
                s_awake.Add(this);
                Call("Awake");
            }

            Call("OnEnable");
        }

        internal void Remove()
        {
            if (!m_isAwake)
                return;
            Call("OnDestroy");
            s_awake.Remove(this);
            CancelInvoke();
        }

        // Update on live, enabled behaviours (Start before the first one), then the invokes that
        // have come due.
        internal static void RunFrame()
        {
            foreach (MonoBehaviour behaviour in s_awake.ToArray())
            {
                if (behaviour.m_destroyed || !behaviour.enabled || !behaviour.gameObject.activeInHierarchy)
                    continue;
                if (!behaviour.m_started)
                {
                    behaviour.m_started = true;
                    behaviour.Call("Start");
                }

                behaviour.Call("Update");
            }

            foreach (Invocation call in s_invocations.Where(call => call.Due <= Time.time).OrderBy(call => call.Due).ToArray())
            {
                if (!s_invocations.Contains(call))
                    continue;
                if (call.Rate > 0f)
                    call.Due += call.Rate;
                else
                    s_invocations.Remove(call);
                call.Target.Call(call.Method);
            }
        }

        private void Call(string methodName)
        {
            MethodInfo method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            method?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
        }

        private sealed class Invocation
        {
            public MonoBehaviour Target;
            public string Method;
            public float Due;
            public float Rate;
        }
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        // The point itself when it lies inside the collider, else the nearest point on its surface.
        public abstract Vector3 ClosestPoint(Vector3 position);
    }

    // Upright along the world's y axis, centred on its object; below twice the radius in height
    // it is a sphere.
    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f;
        public float height = 2f;

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 centre = transform.position;
            float half = Math.Max(height / 2f - radius, 0f);
            Vector3 axisPoint = new Vector3(centre.x, Math.Clamp(position.y, centre.y - half, centre.y + half), centre.z);
            Vector3 offset = position - axisPoint;
            return offset.magnitude <= radius ? position : axisPoint + offset.normalized * radius;
        }
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials = new Material[0];
    }

    public class Material : Object
    {
        public Shader shader;
    }

    public class Shader : Object
    {
    }

    public class Sprite : Object
    {
    }

    /// <summary>
    /// Reads the plain-text placeholder that stands in for a bundle's art. A line without indent is
    /// a prefab at that asset path (named by its file name), an indented line a child of the prefab
    /// above; then its components by type name, a field the editor sets as field=child, and
    /// shader=name (to the end of the line) for a renderer's material. A line of only shader=name
    /// is a shader asset. Lines starting with # are comments.
    /// </summary>
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> m_assets = new Dictionary<string, Object>();
        private Stream m_stream;

        public bool isStreamedSceneAssetBundle => false;

        // As in Unity, the stream is read when an asset is first asked for, so it must stay open.
        public static AssetBundle LoadFromStream(Stream stream) => new AssetBundle { m_stream = stream };

        private Dictionary<string, Object> Assets
        {
            get
            {
                if (m_stream != null)
                    Read();
                return m_assets;
            }
        }

        private void Read()
        {
            List<(Component owner, string field, GameObject root, string child)> references = new List<(Component, string, GameObject, string)>();
            GameObject root = null;
            using StreamReader reader = new StreamReader(m_stream);
            m_stream = null;
            for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
            {
                if (line.Trim().Length == 0 || line.StartsWith("#"))
                    continue;

                int shaderAt = line.IndexOf("shader=", StringComparison.Ordinal);
                Shader shader = shaderAt < 0 ? null : GetShader(line.Substring(shaderAt + "shader=".Length).Trim());
                string[] words = (shaderAt < 0 ? line : line.Substring(0, shaderAt)).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;

                bool isChild = line.StartsWith(" ");
                GameObject gameObject = new GameObject(isChild ? words[0] : Path.GetFileNameWithoutExtension(words[0])) { m_isAsset = true };
                if (isChild)
                    gameObject.transform.parent = root.transform;
                else
                    m_assets[words[0]] = root = gameObject;

                Component last = null;
                foreach (string word in words.Skip(1))
                {
                    string[] pair = word.Split('=');
                    if (pair.Length == 2)
                        references.Add((last, pair[0], root, pair[1]));
                    else
                        last = gameObject.AddComponent(FindType(word));
                }

                if (shader != null)
                    gameObject.GetComponent<Renderer>().sharedMaterials = new[] { new Material { shader = shader } };
            }

            foreach ((Component owner, string field, GameObject prefab, string child) in references)
            {
                FieldInfo info = owner.GetType().GetField(field);
                GameObject target = prefab.transform.Find(child).gameObject;
                info.SetValue(owner, info.FieldType == typeof(GameObject) ? target : target.GetComponent(info.FieldType));
            }
        }

        private Shader GetShader(string name)
        {
            if (!m_assets.TryGetValue(name, out Object shader))
                m_assets[name] = shader = new Shader { name = name };
            return (Shader)shader;
        }

        private static Type FindType(string name) => AppDomain.CurrentDomain.GetAssemblies()
            .Select(assembly => assembly.GetType(name) ?? assembly.GetType("UnityEngine." + name))
            .First(type => type != null);

        /// <summary>
        /// The key must be the exact path as written in the bundle text; Unity also finds an asset
        /// by its bare name and ignores case.
        /// </summary>
        public T LoadAsset<T>(string name) where T : Object => Assets.TryGetValue(name, out Object asset) ? asset as T : null;

        public T[] LoadAllAssets<T>() where T : Object => Assets.Values.OfType<T>().ToArray();

        public string[] GetAllAssetNames() => Assets.Keys.ToArray();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.s_live.OfType<T>().ToArray();
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);

        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    public static class Time
    {
        public static float time { get; private set; }

        public static void Advance(float seconds)
        {
            time += seconds;
            MonoBehaviour.RunFrame();
            Input.EndFrame();
        }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_pressed = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => s_held.Contains(key) || s_pressed.Contains(key);

        public static bool GetKeyDown(KeyCode key) => s_pressed.Contains(key);

        public static void Hold(KeyCode key) => s_held.Add(key);

        public static void Press(KeyCode key) => s_pressed.Add(key);

        internal static void EndFrame()
        {
            s_held.Clear();
            s_pressed.Clear();
        }
    }

    public enum KeyCode
    {
        Equals,
        KeypadPlus,
        Minus,
        KeypadMinus,
        LeftAlt,
        RightAlt,
        LeftControl,
        RightControl
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

        public static bool Approximately(float a, float b)
            => Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);

        public static int RoundToInt(float f) => (int)Math.Round(f);

        public static int Max(int a, int b) => Math.Max(a, b);
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 up => new Vector3(0f, 1f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;

        public float magnitude => (float)Math.Sqrt(sqrMagnitude);

        public Vector3 normalized => magnitude > 1E-05f ? this * (1f / magnitude) : new Vector3(0f, 0f, 0f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public static Quaternion identity => new Quaternion { w = 1f };

        // Turns the forward axis to the direction, with the world's up kept up: a turn about y
        // (yaw) after one about x (pitch).
        public static Quaternion LookRotation(Vector3 forward)
        {
            double yaw = Math.Atan2(forward.x, forward.z) / 2;
            double pitch = -Math.Asin(Math.Clamp(forward.normalized.y, -1f, 1f)) / 2;
            return new Quaternion
            {
                x = (float)(Math.Cos(yaw) * Math.Sin(pitch)),
                y = (float)(Math.Sin(yaw) * Math.Cos(pitch)),
                z = (float)(-Math.Sin(yaw) * Math.Sin(pitch)),
                w = (float)(Math.Cos(yaw) * Math.Cos(pitch))
            };
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DisallowMultipleComponentAttribute : Attribute
    {
    }
}
