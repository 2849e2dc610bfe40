// The host's part: BepInEx loads the plug-in, the game starts its body catalog and loads a language.
using EndowedArtificer;
using RoR2;
using UnityEngine;

new GameObject("BepInEx_Manager").AddComponent<EndowedArtificerPlugin>();
// Init makes the catalog available, which runs callbacks queued through BodyCatalog.availability,
// such as the plug-in's skin additions.
BodyCatalog.Init();
Language language = new Language(args.Length > 0 ? args[0] : "en");
language.LoadStrings();

// FindBodyIndex gives -1 for an unknown body, which as an index would throw here.
foreach (SkinDef skin in BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(BodyCatalog.FindBodyPrefab("MageBody"))]) {
    Console.WriteLine($"{skin.name}: \"{skin.nameToken}\", based on {skin.baseSkins?.FirstOrDefault()?.name ?? "nothing"}");
    foreach (SkinDef.MeshReplacement replacement in skin.meshReplacements ?? []) {
        Console.WriteLine($"    {replacement.renderer.name} -> {replacement.mesh.name}");
    }
    foreach (CharacterModel.RendererInfo info in skin.rendererInfos ?? []) {
        Console.WriteLine($"    {info.renderer.name}: {info.defaultMaterial.name}, shader {info.defaultMaterial.shader.name}");
    }
}
// Prints the token itself when the loaded language holds no string for it.
Console.WriteLine(language.GetLocalizedStringByToken("ALRIVIA_SKIN_ENDOWEDARTIFICERSKINDEFINITION_NAME"));
