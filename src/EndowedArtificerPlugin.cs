/*
 * Adds extra Artificer skins to the game's MageBody using assets from an embedded asset bundle.
 * Awake does the setup in order: it reads a 0/1 setting, loads the bundle, swaps one material's
 * shader, hooks Language.LoadStrings to set the skin name strings, and waits until the body
 * catalog is available before creating skins. BodyCatalogInit then replaces SkinDef.Awake with a
 * no-op for a while, runs each Add…Skin method, and restores Awake afterwards. Each Add method
 * builds a SkinDef from the shared assetBundle field, appends it to the model's
 * ModelSkinController.skins array, and writes the grown array back into BodyCatalog.skins. The
 * last two skins are added only when the setting equals 1.
 */
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Logging;
using MonoMod.RuntimeDetour;
using R2API.Utils;

namespace EndowedArtificer {
    /// <summary>
    /// BepInEx identifies and loads the plugin by this GUID, display name and version.
    /// </summary>
    [BepInPlugin("com.alriVia.EndowedArtificer", "Endowed Artificer", "1.0.5")]
    public class EndowedArtificerPlugin : BaseUnityPlugin {
        /// <summary>
        /// The code only checks this for the value 1, which turns on the two extra skins in
        /// BodyCatalogInit; any other value, including the default 0, leaves them out.
        /// </summary>
        public static ConfigEntry<int> setThing { get; set; }

        //AssetBundles stuff
        private static AssetBundle assetBundle;

        internal static EndowedArtificerPlugin Instance { get; private set; }

        /// <summary>
        /// This is a static copy of the BepInEx logger, so the static skin methods can log their
        /// failures. Awake assigns it before it installs any hook or callback that could log.
        /// </summary>
        internal static ManualLogSource InstanceLogger { get; private set; }

        /// <summary>
        /// Order matters here: assetBundle must be loaded before ReplaceShaders and before the
        /// catalog callback, because both read it.
        /// </summary>
        private void Awake() {
            // Bind returns the value already stored in the plugin's config file, and creates the
            // entry with default 0 when it is missing.
            setThing = Config.Bind("Something", "Set it On or Off", 0, "0) Off / 1) On");

            Instance = this;
            InstanceLogger = Logger;
            // The bundle is an embedded resource of this assembly, and its stream is only needed
            // while loading, so it is disposed right after.
            using (Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("EndowedArtificer.alriviaendowedartificer")) {
                assetBundle = AssetBundle.LoadFromStream(manifestResourceStream);
            }

            // Skins need the MageBody prefab and its model from the body catalog, so skin creation
            // waits until the catalog is available.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);

            // Detours Language.LoadStrings so that LanguageLoadStrings runs on every language
            // load.
            var LanguageLoadStringsHook = new Hook(
                typeof(Language).GetMethod(nameof(Language.LoadStrings)),
                new Action<Action<Language>, Language>(LanguageLoadStrings)
            );
            LanguageLoadStringsHook.Apply();

            ReplaceShaders();
        }

        //Shaders
        static readonly List<Material> materialsWithRoRShader = new List<Material>();

        /// <summary>
        /// Keeps each material whose shader was swapped in materialsWithRoRShader. The Academic
        /// skin's rendererInfos load this same matArtificerSG_Hopoo.mat path from the bundle.
        /// </summary>
        private static void ReplaceShaders() {
            materialsWithRoRShader.Add(LoadMaterialWithReplacedShader("Assets/endowedArti/matArtificerSG_Hopoo.mat", "Hopoo Games/Deferred/Standard"));
        }

        /// <summary>
        /// Loads a material from the bundle and points it at a shader that is looked up by name
        /// among the game's loaded shaders, in place of the shader stored with the asset. LoadAsset
        /// returns null for a path that is not in the bundle, and then the next line throws inside
        /// Awake.
        /// </summary>
        private static Material LoadMaterialWithReplacedShader(string materialPath, string shaderName) {
            var mat = assetBundle.LoadAsset<Material>(materialPath);
            mat.shader = Shader.Find(shaderName);
            return mat;
        }

        /// <summary>
        /// Runs in place of Language.LoadStrings. Calling orig first loads the language's own
        /// strings, so the values set afterwards are not overwritten by that load. Because the name
        /// is lowercased, "en", "EN" and "En" all take the first branch, and every other language
        /// takes the default.
        /// </summary>
        private static void LanguageLoadStrings(Action<Language> orig, Language self) {
            orig(self);
            switch (self.name.ToLower()) {
                case "en":
                    self.SetStringByToken("ALRIVIA_SKIN_ENDOWEDARTIFICERSKINDEFINITION_NAME", "Endowed Explorer");
                    self.SetStringByToken("ALRIVIA_SKIN_ENDOWEDARTIFICERSKINDEFINITION_NAME", "Star Chaser");
                    self.SetStringByToken("ALRIVIA_SKIN_ENDOWEDARTIFICERSKINDEFINITION_NAME", "Endowed Academic");
                    self.SetStringByToken("ALRIVIA_SKIN_ENDOWEDARTIFICERSKINDEFINITION_NAME", "Lunar Curse [Beta Mesh]");
                    self.SetStringByToken("ALRIVIA_SKIN_ENDOWEDARTIFICERSKINDEFINITION_NAME", "Chrome Lunar Curse [Beta Mesh]");
                    break;
                default:
                    self.SetStringByToken("ALRIVIA_SKIN_ENDOWEDARTIFICERSKINDEFINITION_NAME", "Endowed Explorer");
                    break;
            }
        }

        /// <summary>
        /// Stands in for SkinDef.Awake while catalogHook is applied. It never calls orig, so the
        /// original Awake body is skipped.
        /// </summary>
        private static void Nothing(Action<SkinDef> orig, SkinDef self) {
            //Do nothing
        }

        /// <summary>
        /// Unity calls Awake when ScriptableObject.CreateInstance creates an object, so while this
        /// hook is applied, each CreateInstance&lt;SkinDef&gt; in the Add methods runs Nothing
        /// instead. Undo restores the original Awake for SkinDefs created later. Each Add method
        /// catches and logs its own exceptions, so one failing skin does not skip the remaining
        /// skins or the Undo.
        /// </summary>
        private static void BodyCatalogInit() {
            //Make it not call copies every time
            var catalogHook = new Hook(
                typeof(SkinDef).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic),
                new Action<Action<SkinDef>, SkinDef>(Nothing)
            );
            catalogHook.Apply();

            // Call order sets each skin's position in the skins array, since each call appends one
            // entry. For example, with 2 existing skins these three land at indexes 2, 3 and 4. A
            // skin that fails is absent, and the skins after it move down by one.
            AddMageBodyEndowedArtificerSkinDefinitionSkin();
            AddMageBodyEndowedArtificerMonsoonSkinDefinitionSkin();
            AddMageBodyEndowedArtificerAcademicSkinDefinitionSkin();

            // Only exactly 1 enables these two skins; 0, 2 or any negative value leaves them out.
            if (setThing.Value == 1) {
                AddMageBodyEndowedArtificerDiccSkinDefinitionSkin();
                AddMageBodyEndowedArtificerMonsoonDiccSkinDefinitionSkin();
            }

            catalogHook.Undo();
        }

        /// <summary>
        /// Builds the Endowed Explorer SkinDef for MageBody and appends it to the model's skin
        /// list. The model is reached through the prefab's ModelLocator. An exception before the
        /// resize, for example a missing component or too few renderers, leaves the skin list
        /// untouched and is only logged.
        /// </summary>
        private static void AddMageBodyEndowedArtificerSkinDefinitionSkin() {
            string bodyName = "MageBody";
            string cloneName = "EndowedArtificerSkinDefinition";
            try {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                GameObject model = modelLocator.modelTransform.gameObject;
                ModelSkinController skinController = model.GetComponent<ModelSkinController>();
                // Passing true includes inactive children, so the indexes 6 and 7 used below also
                // count disabled renderers. A model with fewer than 8 renderers throws, and the
                // catch below handles it.
                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);

                SkinDef cloneSkinDef = ScriptableObject.CreateInstance<SkinDef>();
                cloneSkinDef.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\EndowedArtificer\\Icons\\EndowedArtificerSkinDefinitionIcon.png");
                cloneSkinDef.name = cloneName;
                cloneSkinDef.nameToken = "Endowed Explorer";
                cloneSkinDef.rootObject = model;
                // Points at skins[0], the controller's first skin. Index 0 still holds an original
                // skin because new skins are only appended.
                cloneSkinDef.baseSkins = new SkinDef[1] {
                    skinController.skins[0]
                };
                cloneSkinDef.unlockableDef = null;
                cloneSkinDef.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
                // Empty, so this skin sets no renderer materials of its own; only the two meshes
                // below differ.
                cloneSkinDef.rendererInfos = Array.Empty<CharacterModel.RendererInfo>();
                // Both meshes come from the bundle, and LoadAsset returns null for a path the
                // bundle lacks instead of throwing.
                cloneSkinDef.meshReplacements = new SkinDef.MeshReplacement[2] {
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets/endowedArti/MageMeshEditAltGearBep.mesh"),
                        renderer = renderers[6]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets/endowedArti/MageMeshEditAltBep.mesh"),
                        renderer = renderers[7]
                    }
                };

                cloneSkinDef.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                cloneSkinDef.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();

                // Array.Resize allocates a new array one element longer, copies the old entries,
                // and stores it back in the skins field through ref. For example, a length-2 array
                // becomes length 3, and the new skin goes at index 2.
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = cloneSkinDef;

                // BodyCatalog.skins still holds the old array for this body, so the grown array
                // must be written back, or the catalog will not list the new skin.
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
            } catch (Exception e) {
                InstanceLogger.LogWarning($"Failed to add \"{cloneName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogError(e);
            }
        }

        /// <summary>
        /// Uses the same steps and the same two meshes as the Endowed Explorer method, so the two
        /// skins differ only in base skin, icon and names. The base is skins[1], so a controller
        /// with a single skin throws and this skin is skipped.
        /// </summary>
        private static void AddMageBodyEndowedArtificerMonsoonSkinDefinitionSkin() {
            string bodyName = "MageBody";
            string cloneName = "EndowedArtificerMonsoonSkinDefinition";
            try {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                GameObject model = modelLocator.modelTransform.gameObject;
                ModelSkinController skinController = model.GetComponent<ModelSkinController>();
                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);

                SkinDef cloneSkinDef = ScriptableObject.CreateInstance<SkinDef>();
                cloneSkinDef.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\EndowedArtificer\\Icons\\EndowedArtificerMonsoonSkinDefinitionIcon.png");
                cloneSkinDef.name = cloneName;
                cloneSkinDef.nameToken = "Star Chaser";
                cloneSkinDef.rootObject = model;
                cloneSkinDef.baseSkins = new SkinDef[1] {
                    skinController.skins[1]
                };
                cloneSkinDef.unlockableDef = null;
                cloneSkinDef.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
                cloneSkinDef.rendererInfos = Array.Empty<CharacterModel.RendererInfo>();
                cloneSkinDef.meshReplacements = new SkinDef.MeshReplacement[2] {
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets/endowedArti/MageMeshEditAltGearBep.mesh"),
                        renderer = renderers[6]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets/endowedArti/MageMeshEditAltBep.mesh"),
                        renderer = renderers[7]
                    }
                };

                cloneSkinDef.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                cloneSkinDef.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();

                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = cloneSkinDef;

                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
            } catch (Exception e) {
                InstanceLogger.LogWarning($"Failed to add \"{cloneName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogError(e);
            }
        }

        /// <summary>
        /// Uses the same steps with base skins[0], but has its own SG meshes and also gives
        /// renderers 6 and 7 the bundle material whose shader ReplaceShaders swapped.
        /// </summary>
        private static void AddMageBodyEndowedArtificerAcademicSkinDefinitionSkin() {
            string bodyName = "MageBody";
            string cloneName = "EndowedArtificerAcademicSkinDefinition";
            try {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                GameObject model = modelLocator.modelTransform.gameObject;
                ModelSkinController skinController = model.GetComponent<ModelSkinController>();
                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);

                SkinDef cloneSkinDef = ScriptableObject.CreateInstance<SkinDef>();
                cloneSkinDef.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\EndowedArtificer\\Icons\\EndowedArtificerAcademicSkinDefinitionIcon.png");
                cloneSkinDef.name = cloneName;
                cloneSkinDef.nameToken = "Endowed Academic";
                cloneSkinDef.rootObject = model;
                cloneSkinDef.baseSkins = new SkinDef[1] {
                    skinController.skins[0]
                }; 
                cloneSkinDef.unlockableDef = null;
                cloneSkinDef.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
                // Both entries load the same material path, and ShadowCastingMode.On makes both
                // renderers cast shadows.
                cloneSkinDef.rendererInfos = new CharacterModel.RendererInfo[2] {
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/endowedArti/matArtificerSG_Hopoo.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[6]
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/endowedArti/matArtificerSG_Hopoo.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[7]
                    }
                };
                cloneSkinDef.meshReplacements = new SkinDef.MeshReplacement[2] {
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets/endowedArti/MageMeshEditAltGearBepSG.mesh"),
                        renderer = renderers[6]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets/endowedArti/MageMeshEditAltBepSG.mesh"),
                        renderer = renderers[7]
                    }
                };

                cloneSkinDef.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                cloneSkinDef.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();

                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = cloneSkinDef;

                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
            } catch (Exception e) {
                InstanceLogger.LogWarning($"Failed to add \"{cloneName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogError(e);
            }
        }

        /// <summary>
        /// Added only when setThing is 1. It follows the same steps with base skins[0] and uses the
        /// D meshes.
        /// </summary>
        private static void AddMageBodyEndowedArtificerDiccSkinDefinitionSkin() {
            string bodyName = "MageBody";
            string cloneName = "EndowedArtificerDiccSkinDefinition";
            try {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                GameObject model = modelLocator.modelTransform.gameObject;
                ModelSkinController skinController = model.GetComponent<ModelSkinController>();
                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);

                SkinDef cloneSkinDef = ScriptableObject.CreateInstance<SkinDef>();
                cloneSkinDef.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\EndowedArtificer\\Icons\\EndowedArtificerDiccSkinDefinitionIcon.png");
                cloneSkinDef.name = cloneName;
                cloneSkinDef.nameToken = "Lunar Curse [Beta Mesh]";
                cloneSkinDef.rootObject = model;
                cloneSkinDef.baseSkins = new SkinDef[1] {
                    skinController.skins[0]
                }; 
                cloneSkinDef.unlockableDef = null;
                cloneSkinDef.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
                cloneSkinDef.rendererInfos = Array.Empty<CharacterModel.RendererInfo>();
                cloneSkinDef.meshReplacements = new SkinDef.MeshReplacement[2] {
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets/endowedArti/MageMeshEditAltGearBepD.mesh"),
                        renderer = renderers[6]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets/endowedArti/MageMeshEditAltBepD.mesh"),
                        renderer = renderers[7]
                    }
                };

                cloneSkinDef.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                cloneSkinDef.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();

                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = cloneSkinDef;

                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
            } catch (Exception e) {
                InstanceLogger.LogWarning($"Failed to add \"{cloneName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogError(e);
            }
        }

        /// <summary>
        /// Added only when setThing is 1. Its base is skins[1], and it reuses the previous skin's D
        /// meshes, so the two differ only in base skin, icon and names.
        /// </summary>
        private static void AddMageBodyEndowedArtificerMonsoonDiccSkinDefinitionSkin() {
            string bodyName = "MageBody";
            string cloneName = "EndowedArtificerMonsoonDiccSkinDefinition";
            try {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                GameObject model = modelLocator.modelTransform.gameObject;
                ModelSkinController skinController = model.GetComponent<ModelSkinController>();
                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);

                SkinDef cloneSkinDef = ScriptableObject.CreateInstance<SkinDef>();
                cloneSkinDef.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\EndowedArtificer\\Icons\\EndowedArtificerMonsoonDiccSkinDefinitionIcon.png");
                cloneSkinDef.name = cloneName;
                cloneSkinDef.nameToken = "Chrome Lunar Curse [Beta Mesh]";
                cloneSkinDef.rootObject = model;
                cloneSkinDef.baseSkins = new SkinDef[1] {
                    skinController.skins[1]
                }; 
                cloneSkinDef.unlockableDef = null;
                cloneSkinDef.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
                cloneSkinDef.rendererInfos = Array.Empty<CharacterModel.RendererInfo>();
                cloneSkinDef.meshReplacements = new SkinDef.MeshReplacement[2] {
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets/endowedArti/MageMeshEditAltGearBepD.mesh"),
                        renderer = renderers[6]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets/endowedArti/MageMeshEditAltBepD.mesh"),
                        renderer = renderers[7]
                    }
                };

                cloneSkinDef.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                cloneSkinDef.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();

                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = cloneSkinDef;

                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
            } catch (Exception e) {
                InstanceLogger.LogWarning($"Failed to add \"{cloneName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogError(e);
            }
        }
    }
}
