// Stand-in for UnityEngine: plain objects with no engine behind them.
using System.Reflection;

namespace UnityEngine {
    public class Object {
        public string name { get; set; }

        internal static T Awake<T>(T obj) {
            obj.GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(obj, BindingFlags.DoNotWrapExceptions, null, null, null);
            return obj;
        }
    }

    public class Component : Object {
        public GameObject gameObject { get; internal set; }
    }

    public class Transform : Component {
        internal readonly List<Transform> children = new List<Transform>();

        /// <summary>
        /// Unlike Unity, nothing is removed from a previous parent.
        /// </summary>
        public void SetParent(Transform parent) {
            parent.children.Add(this);
        }
    }

    public class MonoBehaviour : Component { }

    public class Renderer : Component { }

    public class Mesh : Object { }

    public class Sprite : Object { }

    public class Shader : Object {
        /// <summary>
        /// Unity gives null for an unknown shader; here any name yields a new Shader.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object {
        public Shader shader { get; set; }
    }

    public class ScriptableObject : Object {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => Awake(new T());
    }

    public class GameObject : Object {
        readonly List<Component> components = new List<Component>();

        public Transform transform { get; }

        public GameObject(string name) {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component, new() {
            T component = new T { gameObject = this, name = name };
            components.Add(component);
            return Awake(component);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    public class AssetBundle {
        readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static AssetBundle LoadFromStream(Stream stream) {
            ArgumentNullException.ThrowIfNull(stream);
            return new AssetBundle();
        }

        /// <summary>
        /// Unity gives null for a missing asset; here any name creates and caches an empty asset of
        /// the asked type.
        /// </summary>
        public T LoadAsset<T>(string name) where T : Object, new() {
            if (!assets.TryGetValue(name, out Object asset)) {
                assets[name] = asset = new T { name = name };
            }
            return (T)asset;
        }
    }
}

namespace UnityEngine.Rendering {
    public enum ShadowCastingMode { Off, On }
}
