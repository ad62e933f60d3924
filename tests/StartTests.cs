/*
 * Checks what the plug-in sets up at start. This covers translation files read into
 * BrivovelTranslator, the exact set of Harmony patches, the two build pieces and their recipes
 * added on scene wake, the shader swap for loaded assets, and when the selected language's words
 * are applied. Several steps change shared state, such as the config path, the scene and the
 * language, and the tests put each one back so later tests see the fixture's setup.
 */
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using LanriVex;
using UnityEngine;
using Xunit;

public class StartTests : HostTests
{
    public StartTests(HostFixture fixture) : base(fixture)
    {
    }

    [Fact]
    public void Start_LoadsEveryJsonUnderItsFileName_CreatesAMissingFolder_SkipsAMalformedFile_AndPatches()
    {
        // English comes from the copied shipped file and German from the one-entry file the
        // fixture wrote, each keyed by its file name.
        Assert.Equal("Hearth mark", BrivovelTranslator.getLanguage("English")["tag_hearthmark_name_bal"]);
        Assert.Equal("An", BrivovelTranslator.getLanguage("German")["tag_hearthmark_state_on_bal"]);

        string configPath = Paths.ConfigPath;
        string created = Path.Combine(Folder, "empty", "LanriVex-translation");
        // With no translation folder present, loadJson creates it. The second load reads Dutch
        // under its file name and logs the truncated Broken.json as failed, and then the path is
        // restored.
        Paths.ConfigPath = Path.Combine(Folder, "empty");
        Launch.jsonLoader.loadJson();
        Assert.True(Directory.Exists(created));
        File.WriteAllText(Path.Combine(created, "Broken.json"), "{ \"tag_hearthmark_state_on_bal\": ");
        File.WriteAllText(Path.Combine(created, "Dutch.json"), "{ \"tag_hearthmark_state_on_bal\": \"Aan\" }");
        Launch.jsonLoader.loadJson();
        Paths.ConfigPath = configPath;
        Assert.Equal("Aan", BrivovelTranslator.getLanguage("Dutch")["tag_hearthmark_state_on_bal"]);
        Assert.Contains("Loading FAILED file: " + Path.Combine(created, "Broken.json"), Output());

        // Collects every method patched under the plug-in's GUID as Type.Method, sorted, so the
        // list must match exactly.
        string[] patched = Harmony.GetAllPatchedMethods()
            .Where(method => Harmony.GetPatchInfo(method).Owners.Contains(Launch.PluginGUID))
            .Select(method => method.DeclaringType.Name + "." + method.Name).OrderBy(name => name).ToArray();
        Assert.Equal(new[] { "FejdStartup.SetupGui", "Localization.LoadCSV", "Localization.SetupLanguage", "ZNetScene.Awake" }, patched);
    }

    [Fact]
    public void SceneWake_RegistersBothPiecesOnce_WithTheirSetupAndRecipes()
    {
        // A scene without Coal yields the sign recipe without its Coal entry. Waking a full scene
        // adds Coal 1, and each piece is still listed only once on the hammer.
        ZNetScene lacking = Host.StartScene(Host.GamePrefabs.Where(prefab => prefab.name != "Coal"));
        Assert.Equal("Copper 2, FineWood 6", Recipe("piece_standsign_bal"));
        Host.StartScene(Host.GamePrefabs);

        foreach (string name in new[] { "piece_hearthmark_bal", "piece_standsign_bal" })
        {
            Assert.Single(Host.Hammer.m_pieces, piece => piece.name == name);
            Assert.Single(lacking.m_prefabs, prefab => prefab.name == name);
        }

        Assert.Equal("Thunderstone 1, Feathers 3, FineWood 2, BoneFragments 3", Recipe("piece_hearthmark_bal"));
        Assert.Equal("piece_workbench", Prefab("piece_hearthmark_bal").GetComponent<Piece>().m_craftingStation.name);
        Assert.Equal("Copper 2, FineWood 6, Coal 1", Recipe("piece_standsign_bal"));
        Assert.Equal("forge", Prefab("piece_standsign_bal").GetComponent<Piece>().m_craftingStation.name);

        GameObject prefab = Prefab("piece_hearthmark_bal");
        BrivovelHearthMark mark = prefab.GetComponent<BrivovelHearthMark>();
        // The mark reuses the guard stone's connect and deactivate effects by reference, which is
        // why the checks use Assert.Same.
        PrivateArea ward = Host.GamePrefabs.Find(candidate => candidate.name == "guard_stone").GetComponent<PrivateArea>();
        Assert.True(prefab.GetComponent<ZNetView>().m_persistent);
        Assert.Equal(15f, mark.m_radius);
        Assert.Same(prefab.transform.Find("AreaMarker").GetComponent<CircleProjector>(), mark.m_areaMarker);
        Assert.Equal(15f, mark.m_areaMarker.m_radius);
        Assert.False(mark.m_areaMarker.gameObject.activeSelf);
        Assert.True(mark.m_triggerCollider.isTrigger);
        Assert.Equal(15f, mark.m_triggerCollider.radius);
        Assert.True(mark.m_enabledVisual.activeSelf);
        Assert.False(mark.m_disabledVisual.activeSelf);
        Assert.Same(ward.m_connectEffect, mark.m_connectEffect);
        Assert.Same(ward.m_deactivateEffect, mark.m_disableEffect);
    }

    [Fact]
    public void ShaderFix_PutsTheGamesShaderOfTheMappedName_AndKeepsOneWithNoMatch()
    {
        // Mapped names get the game's shader, and a name with no match keeps its own. Both
        // Standard Unlit spellings end on Standard Unlit2.
        Assert.Equal("Custom/Piece", Prefab("piece_hearthmark_bal").transform.Find("_enabled").GetComponent<Renderer>().sharedMaterials[0].shader.name);
        Assert.Equal(
            new[] { "Lux Lit Particles/ Bumped", "Lux Lit Particles/ Tess Bumped", "Particles/Standard Unlit2", "Particles/Standard Unlit2", "Brivovel/Nothing" },
            FixShaders("Brivovel/ Bumped", "Brivovel/ Tess Bumped", "Brivovel/Standard Unlit", "Brivovel/Standard Unlit2", "Brivovel/Nothing"));
    }

    [Fact]
    public void ShaderFix_StandardSurface_BothSpellingsEndOnStandardSurface2()
    {
        Assert.Equal(new[] { "Particles/Standard Surface2", "Particles/Standard Surface2" }, FixShaders("Brivovel/Standard Surface", "Brivovel/Standard Surface2"));
    }

    [Fact]
    public void Translations_AddTheSelectedLanguage_AtSetupLanguage_LoadCSV_AndStartMenu()
    {
        // SetupLanguage and LoadCSV each apply the plug-in's words for the chosen language, so
        // German gives An and English gives On.
        Localization.instance.SetupLanguage("German");
        Assert.Equal("An", Localization.instance.Localize("$tag_hearthmark_state_on_bal"));
        Localization.instance.LoadCSV("English");
        Assert.Equal("On", Localization.instance.Localize("$tag_hearthmark_state_on_bal"));

        Localization.instance.LoadCSV("German");
        // Overwriting the word with On shows that creating the start menu applies the German words
        // again.
        Localization.instance.AddWord("tag_hearthmark_state_on_bal", "On");
        new GameObject("StartGui").AddComponent<FejdStartup>();
        Assert.Equal("An", Localization.instance.Localize("$tag_hearthmark_state_on_bal"));

        // An unknown language falls back to English and logs a notice, and the last call restores
        // English for later tests.
        Localization.instance.SetupLanguage("Klingon");
        Assert.Equal("On", Localization.instance.Localize("$tag_hearthmark_state_on_bal"));
        Assert.Contains("Did not find translation file for 'Klingon', loading English", Output());
        Localization.instance.SetupLanguage("English");
    }

    private GameObject Prefab(string name) => Host.Scene.m_prefabs.Find(prefab => prefab.name == name);

    /// <summary>
    /// Lists the requirements as item name and amount, in their stored order.
    /// </summary>
    private string Recipe(string name)
        => string.Join(", ", Prefab(name).GetComponent<Piece>().m_resources.Select(requirement => requirement.m_resItem.name + " " + requirement.m_amount));

    /// <summary>
    /// Builds a text listing one renderer per name and loads it through AssetBundle.LoadFromStream.
    /// It then runs both shader-fix steps and returns each renderer's first shader name, inactive
    /// renderers included.
    /// </summary>
    private static string[] FixShaders(params string[] names)
    {
        string text = "Assets/Test/materials.prefab\n" + string.Concat(names.Select((name, i) => "  part" + i + " Renderer shader=" + name + "\n"));
        GameObject prefab = AssetBundle.LoadFromStream(new MemoryStream(Encoding.UTF8.GetBytes(text))).LoadAsset<GameObject>("Assets/Test/materials.prefab");
        ShaderReplacment.Replace(prefab);
        ShaderReplacment.runMaterialFix();
        return prefab.GetComponentsInChildren<Renderer>(true).Select(renderer => renderer.sharedMaterials[0].shader.name).ToArray();
    }
}
