// Plays the part of the game and the BepInEx loader: sets the game up, starts the plug-in as the
// loader does, and runs typed commands, printing what the game would show.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

public class Host
{
    /// <summary>
    /// Each Frames step adds this much to Time.time, so a wait of 1.5 s runs 15 frames and a
    /// command's default 3 frames last 0.3 s.
    /// </summary>
    public const float FrameSeconds = 0.1f;

    // A command is one action of the player, slower than the 0.25 s that a hover lasts.
    public const int CommandFrames = 3;

    public const string Commands = "pieces | place <prefab> <x> <z> | hover <n>[/<child>] | use <n>[/<child>] [shift|alt|ctrl] | type <text> | key <n> +|- | walk <x> <z> | wait <seconds> | remove <n> | lang <language> | quit";

    /// <summary>
    /// A bundle text of shader-only lines: AssetBundle reads each one as a Shader asset named by
    /// the rest of the line, and makes no prefabs from it.
    /// </summary>
    private const string GameShaders = "shader=Custom/Piece\nshader=Lux Lit Particles/ Bumped\nshader=Lux Lit Particles/ Tess Bumped\nshader=Particles/Standard Surface2\nshader=Particles/Standard Unlit2";

    // Prefabs sit below an inactive object, so they do not wake until they are placed.
    private readonly GameObject m_prefabRoot = new GameObject("Prefabs");

    /// <summary>
    /// Holds every prefab made by Prefab, in order of creation; StartScene copies them into the
    /// scene's list.
    /// </summary>
    public readonly List<GameObject> GamePrefabs = new List<GameObject>();
    /// <summary>
    /// Commands number placed pieces from 1 by their index here; remove destroys a piece but keeps
    /// its entry, so later numbers never shift.
    /// </summary>
    public readonly List<GameObject> Placed = new List<GameObject>();
    public readonly PieceTable Hammer;
    public readonly ZNetScene Scene;

    public Host(string language)
    {
        Directory.CreateDirectory(Paths.ConfigPath);
        m_prefabRoot.SetActive(false);
        Hammer = Prefab("_HammerPieceTable").AddComponent<PieceTable>();
        // The hammer item's build table is this PieceTable, which the pieces command lists.
        Prefab("Hammer").AddComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = Hammer;

        GameObject ward = Prefab("guard_stone");
        PrivateArea area = ward.AddComponent<PrivateArea>();
        // With CheckAccess, a ward at (0, 0) refuses a point at (30, 0) with radius 1, since 30 <=
        // 32 + 1, and allows one at (40, 0).
        area.m_radius = 32f;
        area.m_connectEffect = Prefab("vfx_ward_connect");
        // This is a child of the ward, so Instantiate points a placed ward's m_inRangeEffect at
        // that ward's own copy of it; the connect effect and the effect lists stay pointed at the
        // shared originals.
        area.m_inRangeEffect = new GameObject("inRange");
        area.m_inRangeEffect.transform.parent = ward.transform;
        area.m_activateEffect.m_effectPrefabs = new[] { Prefab("vfx_ward_activate") };
        area.m_deactivateEffect.m_effectPrefabs = new[] { Prefab("vfx_ward_deactivate") };

        Prefab("piece_workbench").AddComponent<CraftingStation>();
        Prefab("forge").AddComponent<CraftingStation>();
        foreach (string item in new[] { "Thunderstone", "Feathers", "FineWood", "BoneFragments", "Copper", "Coal" })
            Prefab(item).AddComponent<ItemDrop>();

        // The returned bundle is not kept, but every Object is listed when constructed, so it can
        // still be found through Resources.FindObjectsOfTypeAll; its text is read only when an
        // asset is first asked for.
        AssetBundle.LoadFromStream(new MemoryStream(Encoding.UTF8.GetBytes(GameShaders)));

        // Single throws unless exactly one type in the assembly carries BepInPlugin, and then the
        // host does not start.
        Type plugin = Assembly.Load("LanriVex").GetTypes().Single(type => type.GetCustomAttribute<BepInPlugin>() != null);
        BepInPlugin info = plugin.GetCustomAttribute<BepInPlugin>();
        Debug.Log("Loading [" + info.Name + " " + info.Version + "]");
        // The new object is active, so AddComponent runs the plug-in's Awake and OnEnable at once;
        // Start and Update wait for the first frame.
        new GameObject("BepInEx_Manager").AddComponent(plugin);

        // Its Awake calls SetupGui, with the plug-in already awake.
        new GameObject("StartGui").AddComponent<FejdStartup>();
        Localization.instance.SetupLanguage(language);
        Scene = StartScene(GamePrefabs);
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        new GameObject("Hud").AddComponent<MessageHud>();
        new GameObject("TextInput").AddComponent<TextInput>();
    }

    // The scene's prefabs are in place before it wakes, as the game's are.
    public static ZNetScene StartScene(IEnumerable<GameObject> prefabs)
    {
        GameObject network = new GameObject("_NetScene");
        network.SetActive(false);
        ZNetScene scene = network.AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(prefabs);
        network.SetActive(true);
        return scene;
    }

    /// <summary>
    /// Under the inactive root, components added to the new object are not woken; an Instantiate
    /// copy gets no parent and so comes out active.
    /// </summary>
    private GameObject Prefab(string name)
    {
        GameObject prefab = new GameObject(name);
        prefab.transform.parent = m_prefabRoot.transform;
        GamePrefabs.Add(prefab);
        return prefab;
    }

    /// <summary>
    /// Matches the exact prefab name; an unknown name leaves prefab null, Instantiate throws, and
    /// Program prints the error.
    /// </summary>
    public GameObject Place(string prefabName, float x, float z)
    {
        GameObject prefab = Scene.m_prefabs.Find(candidate => candidate.name == prefabName);
        GameObject piece = Object.Instantiate(prefab, new Vector3(x, 0f, z), Quaternion.identity);
        Placed.Add(piece);
        return piece;
    }

    /// <summary>
    /// Each step runs Updates and due invokes, then clears held and pressed keys, so keys set by a
    /// command count only in its first frame.
    /// </summary>
    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
            Time.Advance(FrameSeconds);
    }

    // Runs one command and then the frames it takes; false once the player quits.
    public bool Run(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int frames = CommandFrames;
        switch (words.Length == 0 ? string.Empty : words[0])
        {
            case "":
                break;
            case "quit":
                return false;
            case "pieces":
                foreach (GameObject piece in Hammer.m_pieces)
                    Console.WriteLine(Describe(piece.GetComponent<Piece>()));
                break;
            case "place":
                Place(words[1], Number(words[2]), Number(words[3]));
                Console.WriteLine(words[1] + " placed as " + Placed.Count);
                break;
            case "hover":
                // Tags are stripped, so <b>Ward</b> prints as Ward.
                Console.WriteLine(Regex.Replace(Target(words[1]).GetComponent<Hoverable>().GetHoverText(), "<[^>]*>", string.Empty));
                break;
            case "use":
                // Keys are held before Interact, so both Interact and the first following frame
                // see them; shift reaches Interact as its alt argument.
                if (words.Contains("alt"))
                    Input.Hold(KeyCode.LeftAlt);
                if (words.Contains("ctrl"))
                    Input.Hold(KeyCode.LeftControl);
                Target(words[1]).GetComponent<Interactable>().Interact(Player.m_localPlayer, false, words.Contains("shift"));
                break;
            case "type":
                // Takes the rest of the line as typed, spacing included: "type Hi  there" answers
                // " Hi  there", with the leading space.
                TextInput.instance.Answer(line.TrimStart().Substring("type".Length));
                break;
            case "key":
                // The hover text is read first, then the key is pressed for the next frame only; +
                // gives Equals and anything else gives Minus.
                Target(words[1]).GetComponent<Hoverable>().GetHoverText();
                Input.Press(words[2] == "+" ? KeyCode.Equals : KeyCode.Minus);
                break;
            case "walk":
                Player.m_localPlayer.transform.position = new Vector3(Number(words[1]), 0f, Number(words[2]));
                break;
            case "wait":
                // Replaces the default 3 frames: 1.5 s gives 15, and a wait under 0.05 s gives
                // none.
                frames = (int)Math.Round(Number(words[1]) / FrameSeconds);
                break;
            case "remove":
                Object.Destroy(Placed[int.Parse(words[1]) - 1]);
                break;
            case "lang":
                Localization.instance.SetupLanguage(words[1]);
                break;
            default:
                Console.WriteLine("Commands: " + Commands);
                break;
        }

        Frames(frames);
        return true;
    }

    /// <summary>
    /// Uses the invariant culture, so 2.5 parses the same under any machine locale.
    /// </summary>
    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    /// <summary>
    /// "2/inRange" gives the child named inRange of piece 2; an unknown child makes Find return
    /// null, and reading its gameObject throws.
    /// </summary>
    private GameObject Target(string spec)
    {
        string[] parts = spec.Split('/');
        GameObject piece = Placed[int.Parse(parts[0]) - 1];
        return parts.Length == 1 ? piece : piece.transform.Find(parts[1]).gameObject;
    }

    private static string Describe(Piece piece)
    {
        // Unity-style ==, so a destroyed station also reads as no station.
        string station = piece.m_craftingStation == null ? "no station" : piece.m_craftingStation.name;
        string needs = string.Join(", ", piece.m_resources.Select(requirement => requirement.m_resItem.name + " " + requirement.m_amount));
        string description = Localization.instance.Localize(piece.m_description);
        // The description part is left out when it localizes to empty; the second line reads like
        // "at forge, needs Copper 2, FineWood 4".
        return piece.name + ": " + Localization.instance.Localize(piece.m_name) + (description.Length == 0 ? string.Empty : " - " + description)
            + "\n  at " + station + ", needs " + needs;
    }
}
