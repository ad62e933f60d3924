/*
 * Remaps the shaders of this mod's prefab materials to shaders already loaded in the game, matched
 * by name. Replace gathers each prefab's shared materials into the static materialsInPrefabs list.
 * runMaterialFix then scans every loaded AssetBundle for shaders and copies them into shaders. It
 * gives each material whose shader name contains "Brivovel" the shader found under a rewritten
 * name. Replace must run for every prefab before runMaterialFix, which sees only the materials
 * gathered so far.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LanriVex;

public class ShaderReplacment
{
	public string[] shaderlist = new string[]
	{
		"Custom/AlphaParticle",
		"Custom/Blob",
		"Custom/Bonemass",
		"Custom/Clouds",
		"Custom/Creature",
		"Custom/Decal",
		"Custom/Distortion",
		"Custom/Flow",
		"Custom/FlowOpaque",
		"Custom/Grass",
		"Custom/GuiScroll",
		"Custom/Heightmap",
		"Custom/icon",
		"Custom/InteriorSide",
		"Custom/LitGui",
		"Custom/LitParticles",
		"Custom/mapshader",
		"Custom/ParticleDecal",
		"Custom/Piece",
		"Custom/Player",
		"Custom/Rug",
		"Custom/ShadowBlob",
		"Custom/SkyboxProcedural",
		"Custom/SkyObject",
		"Custom/StaticRock",
		"Custom/Tar",
		"Custom/Trilinearmap",
		"Custom/UI/BGBlur",
		"Custom/Vegetation",
		"Custom/Water",
		"Custom/WaterBottom",
		"Custom/WaterMask",
		"Custom/Yggdrasil",
		"Custom/Yggdrasil/root",
		"Hidden/BlitCopyHDRTonemap",
		"Hidden/Dof/DepthOfFieldHdr",
		"Hidden/Dof/DX11Dof",
		"Hidden/Internal-Loading",
		"Hidden/Internal-UIRDefaultWorld",
		"Hidden/SimpleClear",
		"Hidden/SunShaftsComposite",
		"Lux Lit Particles/ Bumped",
		"Lux Lit Particles/ Tess Bumped",
		"Particles/Standard Surface2",
		"Particles/Standard Unlit2",
		"Standard TwoSided",
		"ToonDeferredShading2017",
		"Unlit/DepthWrite",
		"Unlit/Lighting"
	};

	public static List<GameObject> prefabsToReplaceShader = new List<GameObject>();

	public static List<Material> materialsInPrefabs = new List<Material>();

	public static List<Shader> shaders = new List<Shader>();

	/// <summary>
	/// A set, so a shader found in several scans or bundles is stored once. shaders, by contrast,
	/// receives a copy of the set on each runMaterialFix call.
	/// </summary>
	private static readonly HashSet<Shader> CachedShaders = new HashSet<Shader>();

	public static bool debug = true;

	/// <summary>
	/// Returns null with a warning when no Shader object is loaded at all. Otherwise it searches
	/// the shaders list filled by runMaterialFix, so it finds nothing before that has run.
	/// </summary>
	public static Shader findShader(string name)
	{
		if (Resources.FindObjectsOfTypeAll<Shader>().Length == 0)
		{
			Debug.LogWarning("SHADER LIST IS EMPTY!");
			return null;
		}
		return shaders.Find(x => x.name == name);
	}

	public static Shader GetShaderByName(string name)
	{
		// Only the requested name is trimmed, and shader names are compared exactly.
		return shaders.Find(x => x.name == name.Trim());
	}

	public static void debugShaderList(List<Shader> shadersRes)
	{
		foreach (Shader item in shadersRes)
		{
			Debug.LogWarning("SHADER NAME IS: " + item.name);
		}
		debug = false;
	}

	public static void Replace(GameObject gameObject)
	{
		prefabsToReplaceShader.Add(gameObject);
		GetMaterialsInPrefab(gameObject);
	}

	/// <summary>
	/// sharedMaterials are the prefab's own material assets, so changing their shader later affects
	/// every instance that uses them. Nulls and renderers without materials are skipped.
	/// </summary>
	public static void GetMaterialsInPrefab(GameObject gameObject)
	{
		foreach (Renderer renderer in gameObject.GetComponentsInChildren<Renderer>(includeInactive: true))
		{
			Material[] sharedMaterials = renderer.sharedMaterials;
			if (sharedMaterials == null || sharedMaterials.Length == 0)
			{
				continue;
			}
			foreach (Material material in sharedMaterials)
			{
				if (material != null)
				{
					materialsInPrefabs.Add(material);
				}
			}
		}
	}

	public static void getMeShaders()
	{
		foreach (AssetBundle bundle in Resources.FindObjectsOfTypeAll<AssetBundle>())
		{
			// A bundle that throws is skipped, so the scan continues with the next one.
			try
			{
				// Streamed scene bundles can't use LoadAllAssets. For them each asset name is
				// loaded as a Shader, and non-shader assets, which come back null, are filtered
				// out.
				IEnumerable<Shader> bundleShaders = !bundle.isStreamedSceneAssetBundle ? bundle.LoadAllAssets<Shader>() : from shader in bundle.GetAllAssetNames().Select(bundle.LoadAsset<Shader>)
					where shader != null
					select shader;
				if (bundleShaders == null)
				{
					continue;
				}
				foreach (Shader item in bundleShaders)
				{
					CachedShaders.Add(item);
				}
			}
			catch (Exception)
			{
			}
		}
	}

	public static void runMaterialFix()
	{
		getMeShaders();
		shaders.AddRange(CachedShaders);
		foreach (Material material in materialsInPrefabs)
		{
			Shader shader = material.shader;
			if (shader != null)
			{
				string shaderName = shader.name;
				// Built-in Standard materials are left alone, and of the rest only names
				// containing "Brivovel" are remapped, e.g. "Custom/Piece" is not touched.
				if (shaderName == "Standard")
				{
					continue;
				}
				if (shaderName.Contains("Brivovel"))
				{
					setProperShader(material, shaderName);
				}
			}
		}
	}

	private static void setProperShader(Material material, string shaderName)
	{
		// Example: "Brivovel/Piece" becomes "Custom/Piece" before checkNaming adjusts particle
		// families.
		string targetName = shaderName.Replace("Brivovel", "Custom");
		targetName = checkNaming(targetName);
		Shader shaderByName = GetShaderByName(targetName);
		if (shaderByName == null)
		{
			Debug.LogWarning("Shader not found " + targetName);
		}
		else
		{
			material.shader = shaderByName;
		}
	}

	private static string checkNaming(string name)
	{
		string result = name;
		// Each branch rebuilds from the input name, so when several match, the last one wins. A
		// "Tess Bumped" name also matches the first branch and gets the same result, e.g. "Custom/
		// Tess Bumped" becomes "Lux Lit Particles/ Tess Bumped".
		if (name.Contains("Bumped"))
		{
			result = name.Replace("Custom", "Lux Lit Particles");
		}
		if (name.Contains("Tess Bumped"))
		{
			result = name.Replace("Custom", "Lux Lit Particles");
		}
		if (name.Contains("Standard Surface"))
		{
			result = name.Replace("Custom", "Particles");
			// Example: "Custom/Standard Surface" and "Custom/Standard Surface2" both become
			// "Particles/Standard Surface2".
			result = result.Replace("Standard Surface2", "Standard Surface").Replace("Standard Surface", "Standard Surface2");
		}
		if (name.Contains("Standard Unlit"))
		{
			result = name.Replace("Custom", "Particles");
			// Appending 2 and then collapsing a doubled 2 gives one form for both inputs, e.g.
			// "Custom/Standard Unlit2" becomes "Particles/Standard Unlit22" and then
			// "Particles/Standard Unlit2".
			result = result.Replace("Standard Unlit", "Standard Unlit2");
			result = result.Replace("Standard Unlit22", "Standard Unlit2");
		}
		return result;
	}
}
