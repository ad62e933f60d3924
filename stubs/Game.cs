// Stand-in for the host game's own classes, not part of the plug-in: only the members that the
// plug-in and the example call. One local peer plays: a ZNetView that wakes gets a ZDO owned by
// that peer, and an RPC calls its registered handler at once. Every placed ward stands for one of
// another player. What the game would show (messages, banners, the text box) is printed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using Object = UnityEngine.Object;

public class ZNetScene : MonoBehaviour
{
    public List<GameObject> m_prefabs = new List<GameObject>();

    // The game builds its prefab lookup here.
    private void Awake()
    {
    }
}

public class ZDO
{
    public enum ObjectType
    {
        Default
    }

    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    internal long m_owner;

    public int GetInt(string name, int defaultValue) => Get(name, defaultValue);

    public float GetFloat(string name, float defaultValue) => Get(name, defaultValue);

    public bool GetBool(string name, bool defaultValue) => Get(name, defaultValue);

    public string GetString(string name, string defaultValue) => Get(name, defaultValue);

    public long GetLong(string name, long defaultValue) => Get(name, defaultValue);

    public void Set(string name, int value) => m_values[name] = value;

    public void Set(string name, float value) => m_values[name] = value;

    public void Set(string name, bool value) => m_values[name] = value;

    public void Set(string name, string value) => m_values[name] = value;

    public void Set(string name, long value) => m_values[name] = value;

    private T Get<T>(string name, T defaultValue) => m_values.TryGetValue(name, out object value) && value is T typed ? typed : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    private const long LocalPeer = 1L;

    public bool m_persistent;
    public ZDO.ObjectType m_type;
    private ZDO m_zdo;
    private readonly Dictionary<string, Action<long, object[]>> m_handlers = new Dictionary<string, Action<long, object[]>>();

    private void Awake()
    {
        m_zdo = new ZDO { m_owner = LocalPeer };
    }

    public bool IsValid() => m_zdo != null;

    public ZDO GetZDO() => m_zdo;

    public bool IsOwner() => m_zdo.m_owner == LocalPeer;

    public bool HasOwner() => m_zdo.m_owner != 0L;

    public void ClaimOwnership() => m_zdo.m_owner = LocalPeer;

    public void Register<T>(string name, Action<long, T> f) => m_handlers[name] = (sender, parameters) => f(sender, (T)parameters[0]);

    public void Register<T, U>(string name, Action<long, T, U> f)
        => m_handlers[name] = (sender, parameters) => f(sender, (T)parameters[0], (U)parameters[1]);

    public void InvokeRPC(string method, params object[] parameters) => m_handlers[method](LocalPeer, parameters);
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc
    }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount;
        public bool m_recover;
    }

    public string m_name = string.Empty;
    public string m_description = string.Empty;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
    }

    public ItemData m_itemData = new ItemData();
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
}

/// <summary>
/// CheckAccess here ignores its flash argument; in the game, a ward that refuses access also
/// flashes when flash is true.
/// </summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_placed = new List<PrivateArea>();

    public float m_radius;
    public GameObject m_connectEffect;
    public GameObject m_inRangeEffect;
    public EffectList m_activateEffect = new EffectList();
    public EffectList m_deactivateEffect = new EffectList();

    private void Awake() => s_placed.Add(this);

    private void OnDestroy() => s_placed.Remove(this);

    // The local player has no access inside the radius of a placed ward, as every one is another
    // player's.
    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck)
        => !s_placed.Any(area => Utils.DistanceXZ(area.transform.position, point) <= area.m_radius + radius);
}

public class CircleProjector : MonoBehaviour
{
    public float m_radius;
    public int m_nrOfSegments;
}

public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot)
        => m_effectPrefabs.Select(prefab => Object.Instantiate(prefab, basePos, baseRot)).ToArray();
}

public interface Hoverable
{
    string GetHoverText();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public interface TextReceiver
{
    string GetText();

    void SetText(string text);
}

public class Switch : MonoBehaviour, Interactable, Hoverable
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);

    public delegate string TooltipCallback();

    public Callback m_onUse;
    public TooltipCallback m_onHover;

    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && m_onUse != null && m_onUse(this, user, null);

    public string GetHoverText() => m_onHover != null ? m_onHover() : string.Empty;
}

public class Humanoid : MonoBehaviour
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
        => Console.WriteLine("[" + type + "] " + Localization.instance.Localize(msg));
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        Center
    }

    public static MessageHud instance;

    private void Awake() => instance = this;

    public void ShowBiomeFoundMsg(string text, bool playStinger) => Console.WriteLine("[Banner] " + text);
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    private TextReceiver m_queuedSign;

    private void Awake() => instance = this;

    /// <summary>
    /// charLimit is ignored here, so Answer passes on text of any length; the game's text box stops
    /// taking input at that many characters.
    /// </summary>
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        Console.WriteLine("[Text box] " + Localization.instance.Localize(topic) + ": " + sign.GetText());
    }

    // The host's answer, as the player types it and presses enter.
    public void Answer(string text)
    {
        TextReceiver sign = m_queuedSign;
        m_queuedSign = null;
        sign?.SetText(text);
    }
}

public class Localization
{
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();
    private string m_language = "English";

    public static Localization instance { get; } = new Localization();

    public string GetSelectedLanguage() => m_language;

    public void SetupLanguage(string language) => LoadCSV(language);

    // The game reads its own words for the language here; the stand-in has none of them.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadCSV(string language) => m_language = language;

    public void AddWord(string key, string text) => m_words[key] = text;

    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)", word => m_words.TryGetValue(word.Groups[1].Value, out string found) ? found : word.Value);
}

public class FejdStartup : MonoBehaviour
{
    private void Awake() => SetupGui();

    // The game builds its start menu here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupGui()
    {
    }
}

public static class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float x = v1.x - v0.x;
        float z = v1.z - v0.z;
        return (float)Math.Sqrt(x * x + z * z);
    }
}
