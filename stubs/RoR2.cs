// Stand-in for Risk of Rain 2's code: Artificer's body in the body catalog, its skins and the language strings.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2 {
    public enum BodyIndex { None = -1 }

    public class ResourceAvailability {
        Action onAvailable;
        bool available;

        public void CallWhenAvailable(Action callback) {
            if (available) {
                callback();
            } else {
                onAvailable += callback;
            }
        }

        public void MakeAvailable() {
            available = true;
            onAvailable?.Invoke();
            onAvailable = null;
        }
    }

    public static class BodyCatalog {
        static GameObject[] bodyPrefabs = Array.Empty<GameObject>();

        public static ResourceAvailability availability = new ResourceAvailability();

        public static SkinDef[][] skins = Array.Empty<SkinDef[]>();

        public static GameObject FindBodyPrefab(string name) => Array.Find(bodyPrefabs, prefab => prefab.name == name);

        public static BodyIndex FindBodyIndex(GameObject prefab) => (BodyIndex)Array.IndexOf(bodyPrefabs, prefab);

        /// <summary>
        /// Unlike the game's catalog, built from every loaded body, this makes only MageBody with
        /// two skins and eight renderer children, replacing them on each call.
        /// </summary>
        public static void Init() {
            GameObject body = new GameObject("MageBody");
            GameObject model = new GameObject("mdlMage");
            model.transform.SetParent(body.transform);
            body.AddComponent<ModelLocator>().modelTransform = model.transform;
            ModelSkinController skinController = model.AddComponent<ModelSkinController>();
            skinController.skins = new SkinDef[2] {
                new SkinDef { name = "skinMageDefault", rootObject = model },
                new SkinDef { name = "skinMageAlt", rootObject = model }
            };
            for (int i = 0; i < 8; i++) {
                GameObject child = new GameObject("MageMesh" + i);
                child.transform.SetParent(model.transform);
                child.AddComponent<Renderer>();
            }
            bodyPrefabs = new GameObject[1] { body };
            skins = new SkinDef[1][] { skinController.skins };
            availability.MakeAvailable();
        }
    }

    public class SkinDef : ScriptableObject {
        public Sprite icon;
        public string nameToken;
        public GameObject rootObject;
        public SkinDef[] baseSkins;
        public UnlockableDef unlockableDef;
        public GameObjectActivation[] gameObjectActivations;
        public CharacterModel.RendererInfo[] rendererInfos;
        public MeshReplacement[] meshReplacements;
        public MinionSkinReplacement[] minionSkinReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;

        //Bakes the skin from its root object, which a new SkinDef doesn't have yet
        private void Awake() {
            // Baking here is only this renderer lookup, so its sole effect is a
            // NullReferenceException when rootObject is unset.
            rootObject.GetComponentsInChildren<Renderer>(true);
        }

        public struct GameObjectActivation { }

        public struct MeshReplacement {
            public Mesh mesh;
            public Renderer renderer;
        }

        public struct MinionSkinReplacement { }

        public struct ProjectileGhostReplacement { }
    }

    public class UnlockableDef : ScriptableObject { }

    public class CharacterModel : MonoBehaviour {
        public struct RendererInfo {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }
    }

    public class ModelLocator : MonoBehaviour {
        public Transform modelTransform;
    }

    public class ModelSkinController : MonoBehaviour {
        public SkinDef[] skins;
    }

    public class Language {
        readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public string name { get; }

        public Language(string name) {
            this.name = name;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadStrings() {
            // The game's LoadStrings reads the language's string files; this only empties the
            // table.
            strings.Clear();
        }

        public void SetStringByToken(string token, string localizedString) {
            strings[token] = localizedString;
        }

        /// <summary>
        /// Missing tokens come back as the token itself, with no English fallback as in the game.
        /// </summary>
        public string GetLocalizedStringByToken(string token) => strings.TryGetValue(token, out string localized) ? localized : token;
    }
}
