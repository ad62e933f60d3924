/*
 * Loads this mod's translations and embedded prefabs when the plugin wakes, then adds the prefabs
 * to the game's build and network lists. Awake reads the JSON translations and loads each bundle
 * named in bundleNames from the assembly's embedded resources into the static prefabs list. Only
 * after that does it apply the Harmony patches. The ZNetScene.Awake prefix reads that list on each
 * scene start. It configures the hearthmark and sign stand pieces, gives them recipes, registers
 * the prefabs with the hammer's piece table and the scene, and swaps their shaders. Game prefabs
 * are looked up by name in ZNetScene.m_prefabs, and a missing one is skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using BepInEx.Configuration;

namespace LanriVex;

[BepInPlugin(PluginGUID, PluginName, PluginVersion)]
public class Launch : BaseUnityPlugin
{
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static class ZNetScene_Awake_Patch
    {
        /// <summary>
        /// As a prefix this runs before the scene's own Awake body, so prefabs appended to
        /// m_prefabs here are already in the list when that body runs. Every early return comes
        /// before the loop, so without the hammer and its piece table nothing is registered at all.
        /// </summary>
        private static void Prefix(ZNetScene __instance)
        {
            if (__instance == null)
            {
                return;
            }

            GameObject hammer = __instance.m_prefabs.Find(x => x.name == "Hammer");
            if (hammer == null)
            {
                return;
            }

            ItemDrop itemDrop = hammer.GetComponent<ItemDrop>();
            if (itemDrop == null)
            {
                return;
            }

            PieceTable buildPieces = itemDrop.m_itemData.m_shared.m_buildPieces;
            if (buildPieces == null)
            {
                return;
            }

            // prefabs is filled once in the plugin's Awake, so this loop sees the same objects on
            // every scene start. The name checks below keep repeated runs from adding a second
            // copy to either list.
            foreach (GameObject prefab in prefabs)
            {
                if (prefab == null)
                {
                    continue;
                }

                // This only collects the prefab's materials. Their shaders change in
                // runMaterialFix after the loop, once every prefab has been collected.
                ShaderReplacment.Replace(prefab);

                if (prefab.name == "piece_hearthmark_bal")
                {
                    SetupHearthMark(prefab, __instance);
                    // SetupHearthMark runs first because it adds the Piece component the recipe
                    // step needs. The sign stand gets no such step, so its recipe is set only if
                    // its prefab already has a Piece.
                    CreateHearthMarkRecipe(prefab, __instance);
                }

                if (prefab.name == "piece_standsign_bal")
                {
                    CreateSignStandRecipe(prefab, __instance);
                }

                if (!buildPieces.m_pieces.Any(x => x != null && x.name == prefab.name))
                {
                    buildPieces.m_pieces.Add(prefab);
                }

                if (!__instance.m_prefabs.Any(x => x != null && x.name == prefab.name))
                {
                    __instance.m_prefabs.Add(prefab);
                }
            }

            ShaderReplacment.runMaterialFix();
        }
    }

    public const string PluginGUID = "brivovel.beldevio.LanriVex";

    public const string PluginName = "LanriVex";

    public const string PluginVersion = "1.0.3";

    /// <summary>
    /// One Harmony instance under the plugin GUID, so OnDestroy removes only the patches made under
    /// this id.
    /// </summary>
    private readonly Harmony harmony = new Harmony(PluginGUID);

    public static JsonLoader jsonLoader = new JsonLoader();

    private static AssetBundle? assetBundle;

    /// <summary>
    /// Filled by LoadPrefabs and read by the ZNetScene patch. It is static so the nested patch
    /// class can reach it.
    /// </summary>
    private static readonly List<GameObject> prefabs = new List<GameObject>();

    private static readonly string[] bundleNames = new string[] { "hearthmark" };

    private static readonly string[] prefabNames = new string[] { "piece_hearthmark_bal", "piece_standsign_bal" };

    private void Awake()
    {
        // Prefabs are loaded before PatchAll because the patch reads the prefabs list whenever a
        // ZNetScene wakes.
        jsonLoader.loadJson();
        LoadAllAssetBundles();
        harmony.PatchAll();
    }

    private void OnDestroy()
    {
        harmony.UnpatchAll(harmony.Id);
    }

    private static void LoadAllAssetBundles()
    {
        foreach (string item in bundleNames)
        {
            // Each bundle overwrites assetBundle, so after the loop it holds only the last one
            // loaded, while the prefabs from every bundle stay in the list.
            assetBundle = GetAssetBundleFromResources(item);
            if (assetBundle != null)
            {
                LoadPrefabs(assetBundle);
            }
        }
    }

    private static AssetBundle? GetAssetBundleFromResources(string filename)
    {
        Assembly executingAssembly = Assembly.GetExecutingAssembly();
        // Matches the resource whose name ends with the bundle name, because manifest names carry
        // a namespace prefix. SingleOrDefault throws if more than one resource matches.
        string name = executingAssembly.GetManifestResourceNames().SingleOrDefault(str => str.EndsWith(filename));
        if (string.IsNullOrEmpty(name))
        {
            UnityEngine.Debug.LogError("[LanriVex] Missing embedded asset bundle: " + filename);
            return null;
        }

        Stream stream = executingAssembly.GetManifestResourceStream(name);
        if (stream == null)
        {
            UnityEngine.Debug.LogError("[LanriVex] Failed opening embedded asset bundle stream: " + filename);
            return null;
        }

        // The stream stays open: Unity reads the bundle's assets from it for as long as the bundle is
        // loaded.
        return AssetBundle.LoadFromStream(stream);
    }

    private static void LoadPrefabs(AssetBundle bundle)
    {
        if (bundle == null)
        {
            return;
        }

        foreach (string item in prefabNames)
        {
            // Assets are addressed by their path inside the bundle, e.g. piece_standsign_bal is
            // read from Assets/Custom/LanriVex/Pieces/piece_standsign_bal.prefab.
            GameObject prefab = bundle.LoadAsset<GameObject>("Assets/Custom/LanriVex/Pieces/" + item + ".prefab");
            if (prefab == null)
            {
                UnityEngine.Debug.LogError("[LanriVex] Missing prefab in bundle: " + item);
                continue;
            }

            // Activation comes before the duplicate check, so a same-named prefab is activated but
            // not added.
            prefab.SetActive(true);
            if (!prefabs.Any(x => x != null && x.name == prefab.name))
            {
                prefabs.Add(prefab);
            }
        }
    }

    private static void SetupHearthMark(GameObject prefab, ZNetScene scene)
    {
        if (prefab == null || scene == null)
        {
            return;
        }

        // A ZNetView and a Piece are added only when the prefab lacks them, so components already
        // set up in the bundle keep their values.
        EnsureZNetView(prefab);
        EnsurePiece(prefab);

        BrivovelHearthMark brivovelHearthMark = prefab.GetComponent<BrivovelHearthMark>();
        if (brivovelHearthMark == null)
        {
            brivovelHearthMark = prefab.AddComponent<BrivovelHearthMark>();
        }

        // The game's ward prefab is read only to borrow its connect, in-range, activate and
        // deactivate effects. If it is missing, those effect fields keep their prefab values.
        GameObject wardPrefab = scene.m_prefabs.Find(x => x.name == "guard_stone");
        PrivateArea privateArea = (wardPrefab != null) ? wardPrefab.GetComponent<PrivateArea>() : null;

        Transform areaMarker = prefab.transform.Find("AreaMarker");
        Transform zone = prefab.transform.Find("zone");
        Transform enabledVisual = prefab.transform.Find("_enabled");
        Transform disabledVisual = prefab.transform.Find("_disabled");

        brivovelHearthMark.m_name = "$tag_hearthmark_name_bal";
        brivovelHearthMark.m_radius = BrivovelHearthMark.DefaultRadius;
        brivovelHearthMark.m_updateConnectionsInterval = 2f;
        brivovelHearthMark.m_requireWardAccess = true;
        brivovelHearthMark.m_localZoneMessageCooldown = 4f;
        brivovelHearthMark.m_globalMessageCooldown = 2f;
        brivovelHearthMark.m_sameTextRepeatCooldown = 8f;
        brivovelHearthMark.m_presenceCheckInterval = 0.1f;
        brivovelHearthMark.m_nameCharacterLimit = 64;
        brivovelHearthMark.m_radiusCharacterLimit = 8;
        // Prefers the CircleProjector on the child named AreaMarker. Without that child it takes
        // the first CircleProjector anywhere below the prefab, inactive ones included.
        brivovelHearthMark.m_areaMarker = (areaMarker != null) ? areaMarker.GetComponent<CircleProjector>() : prefab.GetComponentInChildren<CircleProjector>(includeInactive: true);
        brivovelHearthMark.m_enabledVisual = (enabledVisual != null) ? enabledVisual.gameObject : null;
        brivovelHearthMark.m_disabledVisual = (disabledVisual != null) ? disabledVisual.gameObject : null;
        brivovelHearthMark.m_triggerCollider = (zone != null) ? zone.GetComponent<CapsuleCollider>() : null;
        // With creation off, a prefab without a CapsuleCollider on its zone child only gets the
        // warning below and keeps a null trigger.
        brivovelHearthMark.m_createTriggerIfMissing = false;

        if (brivovelHearthMark.m_triggerCollider == null)
        {
            UnityEngine.Debug.LogWarning("[LanriVex] Missing CapsuleCollider on child 'zone' in prefab '" + prefab.name + "'.");
        }

        if (privateArea != null)
        {
            brivovelHearthMark.m_connectEffect = privateArea.m_connectEffect;
            brivovelHearthMark.m_inRangeEffect = privateArea.m_inRangeEffect;
            brivovelHearthMark.m_enableEffect = privateArea.m_activateEffect;
            brivovelHearthMark.m_disableEffect = privateArea.m_deactivateEffect;
        }

        // These run after m_radius is set, so the area marker and the trigger collider both take
        // the mark's radius.
        SetupAreaMarker(brivovelHearthMark);
        SetupTrigger(brivovelHearthMark);
        SetupVisualStateObjects(brivovelHearthMark);
    }

    private static void SetupAreaMarker(BrivovelHearthMark mark)
    {
        if (mark == null || mark.m_areaMarker == null)
        {
            return;
        }

        mark.m_areaMarker.m_radius = mark.m_radius;
        // The marker starts hidden in the prefab.
        mark.m_areaMarker.gameObject.SetActive(value: false);
    }

    private static void SetupTrigger(BrivovelHearthMark mark)
    {
        if (mark == null || mark.m_triggerCollider == null)
        {
            return;
        }

        mark.m_triggerCollider.isTrigger = true;
        mark.m_triggerCollider.radius = mark.m_radius;
    }

    private static void SetupVisualStateObjects(BrivovelHearthMark mark)
    {
        if (mark == null)
        {
            return;
        }

        if (mark.m_enabledVisual != null)
        {
            mark.m_enabledVisual.SetActive(value: true);
        }

        if (mark.m_disabledVisual != null)
        {
            mark.m_disabledVisual.SetActive(value: false);
        }
    }

    private static void EnsureZNetView(GameObject prefab)
    {
        if (prefab.GetComponent<ZNetView>() != null)
        {
            return;
        }

        ZNetView zNetView = prefab.AddComponent<ZNetView>();
        zNetView.m_persistent = true;
        zNetView.m_type = ZDO.ObjectType.Default;
    }

    private static void EnsurePiece(GameObject prefab)
    {
        if (prefab.GetComponent<Piece>() == null)
        {
            prefab.AddComponent<Piece>();
        }
    }

    private static void CreateHearthMarkRecipe(GameObject prefab, ZNetScene scene)
    {
        Piece piece = prefab.GetComponent<Piece>();
        if (piece == null)
        {
            return;
        }

        piece.m_name = "$tag_hearthmark_name_bal";
        piece.m_description = "$piece_hearthtmark_bal_description";
        piece.m_category = Piece.PieceCategory.Misc;

        // If no workbench prefab is found, m_craftingStation keeps whatever the prefab already
        // had.
        GameObject workbench = scene.m_prefabs.Find(x => x.name == "piece_workbench");
        if (workbench != null)
        {
            piece.m_craftingStation = workbench.GetComponent<CraftingStation>();
        }

        // Requirements whose item prefab isn't found by name are dropped. A missing item therefore
        // shortens the cost list instead of leaving an entry with a null item.
        piece.m_resources = new Piece.Requirement[]
        {
            Requirement(scene, "Thunderstone", 1),
            Requirement(scene, "Feathers", 3),
            Requirement(scene, "FineWood", 2),
            Requirement(scene, "BoneFragments", 3)
        }.Where(x => x.m_resItem != null).ToArray();
    }

    private static void CreateSignStandRecipe(GameObject prefab, ZNetScene scene)
    {
        Piece piece = prefab.GetComponent<Piece>();
        if (piece == null)
        {
            return;
        }

        piece.m_name = "$piece_standsign_bal";
        piece.m_description = "";
        piece.m_category = Piece.PieceCategory.Misc;

        GameObject forge = scene.m_prefabs.Find(x => x.name == "forge");
        if (forge != null)
        {
            piece.m_craftingStation = forge.GetComponent<CraftingStation>();
        }

        piece.m_resources = new Piece.Requirement[]
        {
            Requirement(scene, "Copper", 2),
            Requirement(scene, "FineWood", 6),
            Requirement(scene, "Coal", 1)
        }.Where(x => x.m_resItem != null).ToArray();
    }

    /// <summary>
    /// Looks the item up by prefab name in the scene. On no match m_resItem is null, and the recipe
    /// builders filter that entry out.
    /// </summary>
    private static Piece.Requirement Requirement(ZNetScene scene, string prefabName, int amount)
    {
        GameObject itemPrefab = scene.m_prefabs.Find(x => x.name == prefabName);
        return new Piece.Requirement
        {
            m_amount = amount,
            m_recover = true,
            m_resItem = (itemPrefab != null) ? itemPrefab.GetComponent<ItemDrop>() : null
        };
    }
}
