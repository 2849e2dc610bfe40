/*
 * Drives the plug-in against the stubbed game. xUnit builds a new instance for each test, and its
 * constructor points the config at a fresh temporary folder and replaces the catalog's
 * availability, so neither a config file nor a callback queued by an earlier test carries over.
 * Each test adds the plug-in component to a new GameObject and usually calls BodyCatalog.Init to
 * build the Mage body and fire the queued callbacks. It then checks the model's skins, the written
 * config, language strings or the console log.
 */
using BepInEx;
using RoR2;
using UnityEngine;
using Xunit;

namespace EndowedArtificer.Tests {
    public class EndowedArtificerPluginTests {
        /// <summary>
        /// Names in the order the plug-in appends them after the two built-in skins when the config
        /// holds 0.
        /// </summary>
        static readonly string[] ThreeSkins = { "EndowedArtificerSkinDefinition", "EndowedArtificerMonsoonSkinDefinition", "EndowedArtificerAcademicSkinDefinition" };

        readonly string configFile;

        public EndowedArtificerPluginTests() {
            Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
            configFile = Path.Combine(Paths.ConfigPath, "com.alriVia.EndowedArtificer.cfg");
            BodyCatalog.availability = new ResourceAvailability();
        }

        static void LoadPlugin() => new GameObject("BepInEx_Manager").AddComponent<EndowedArtificerPlugin>();

        static GameObject MageModel() => BodyCatalog.FindBodyPrefab("MageBody").GetComponent<ModelLocator>().modelTransform.gameObject;

        [Fact]
        public void Loading_with_no_config_adds_three_skins_once_the_catalog_is_available() {
            LoadPlugin();
            BodyCatalog.Init();

            GameObject model = MageModel();
            SkinDef[] skins = model.GetComponent<ModelSkinController>().skins;
            Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
            Assert.Equal(new[] { "skinMageDefault", "skinMageAlt" }.Concat(ThreeSkins), skins.Select(skin => skin.name));
            Assert.Equal(new[] { "Endowed Explorer", "Star Chaser", "Endowed Academic" }, skins.Skip(2).Select(skin => skin.nameToken));
            // Explorer and Academic are based on skinMageDefault, and Star Chaser on skinMageAlt.
            Assert.Equal(new[] { skins[0], skins[1], skins[0] }, skins.Skip(2).Select(skin => skin.baseSkins.Single()));
            // Renderers list the model's own first (it has none), then MageMesh0 to MageMesh7 in
            // order, so indexes 6 and 7 are the last two meshes.
            Assert.All(skins.Skip(2), skin => Assert.Equal(new[] { renderers[6], renderers[7] }, skin.meshReplacements.Select(replacement => replacement.renderer)));
            Material material = Assert.Single(skins[4].rendererInfos.Select(info => info.defaultMaterial).Distinct());
            // The stub AssetBundle names each asset by the path asked for, so this checks which
            // path was loaded.
            Assert.Equal("Assets/endowedArti/matArtificerSG_Hopoo.mat", material.name);
            Assert.Equal("Hopoo Games/Deferred/Standard", material.shader.name);
            Assert.Same(skins, BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(BodyCatalog.FindBodyPrefab("MageBody"))]);
            // With no file, Bind writes the default, so the key appears set to 0.
            Assert.Contains("Set it On or Off = 0", File.ReadAllLines(configFile));
            //The SkinDef.Awake hook is taken off again, so a new SkinDef bakes as before
            Assert.Throws<NullReferenceException>(() => ScriptableObject.CreateInstance<SkinDef>());
        }

        [Fact]
        public void Config_set_to_1_adds_the_two_beta_mesh_skins_after_the_three() {
            // The key already holds 1, so the test expects Bind to read it instead of writing the
            // default.
            File.WriteAllText(configFile, "[Something]\nSet it On or Off = 1\n");
            LoadPlugin();
            BodyCatalog.Init();

            Assert.Equal(ThreeSkins.Concat(new[] { "EndowedArtificerDiccSkinDefinition", "EndowedArtificerMonsoonDiccSkinDefinition" }),
                MageModel().GetComponent<ModelSkinController>().skins.Skip(2).Select(skin => skin.name));
        }

        [Fact]
        public void Loading_a_language_sets_the_skin_name_token_even_when_loaded_twice() {
            LoadPlugin();
            LoadPlugin();

            // The expected string differs by language: English gets the beta-mesh name, French the
            // skin's plain name.
            foreach ((string name, string expected) in new[] { ("en", "Chrome Lunar Curse [Beta Mesh]"), ("fr", "Endowed Explorer") }) {
                Language language = new Language(name);
                language.LoadStrings();
                Assert.Equal(expected, language.GetLocalizedStringByToken("ALRIVIA_SKIN_ENDOWEDARTIFICERSKINDEFINITION_NAME"));
            }
        }

        [Fact]
        public void A_skin_that_fails_is_logged_and_the_others_are_still_tried() {
            BodyCatalog.Init();
            ModelSkinController skinController = MageModel().GetComponent<ModelSkinController>();
            // With no skins on the controller, adding each skin fails with an
            // IndexOutOfRangeException.
            skinController.skins = Array.Empty<SkinDef>();
            // A fresh availability makes the plug-in's callback wait for MakeAvailable below,
            // since Init already made the old one available.
            BodyCatalog.availability = new ResourceAvailability();
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            // ManualLogSource writes to Console, so the log is captured here and the previous
            // writer restored in finally.
            Console.SetOut(log);
            try {
                LoadPlugin();
                BodyCatalog.availability.MakeAvailable();
            } finally {
                Console.SetOut(console);
            }

            Assert.Empty(skinController.skins);
            foreach (string skin in ThreeSkins) {
                Assert.Contains($"[Warning:Endowed Artificer] Failed to add \"{skin}\" skin to \"MageBody\"{Environment.NewLine}[Error:Endowed Artificer] System.IndexOutOfRangeException", log.ToString());
            }
        }
    }
}
