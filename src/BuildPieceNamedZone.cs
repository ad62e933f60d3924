/*
 * Turns a placed build piece into a named circular zone: a capsule trigger sized by a radius
 * stored in the ZDO, an optional circle projector showing it, and three switches that edit the
 * name, edit the radius or toggle the marker. Edits pass through the text dialog into GetText and
 * SetText, then an RPC that only the ZDO owner applies. Zones whose XZ circles overlap form
 * connected groups, found by a breadth-first search over a static list of live zones, so an
 * unnamed zone can show or inherit the nearest named neighbour's name. Periodic presence checks
 * show enter and leave messages, limited by per-zone and shared cooldowns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

[DisallowMultipleComponent]
public class BuildPieceNamedZone : MonoBehaviour, TextReceiver
{
    public const string RpcSetName = "RPC_BPNamedZone_SetName";
    public const string RpcSetRadius = "RPC_BPNamedZone_SetRadius";

    public const string ZdoKeyName = "bp_named_zone_name";
    public const string ZdoKeyRadius = "bp_named_zone_radius";

    /// <summary>
    /// Used whenever the stored radius is missing or outside MinRadius..MaxRadius, e.g. a stored 0
    /// or 80 reads as 15.
    /// </summary>
    public const int DefaultRadius = 15;
    public const int MinRadius = 1;
    public const int MaxRadius = 50;

    // ---------------------------------------------------------------------
    // Public language tags
    // ---------------------------------------------------------------------

    public const string TagHoverSetName = "$tag_housezone_set_name";
    public const string TagHoverSetRadius = "$tag_housezone_set_radius";
    public const string TagHoverNameLabel = "$tag_housezone_name_label";
    public const string TagHoverNoName = "$tag_housezone_no_name";

    public const string TagInputTitleName = "$tag_housezone_input_name_title";
    public const string TagInputTitleRadius = "$tag_housezone_input_radius_title";

    public const string TagMsgNameEmpty = "$tag_housezone_name_empty";
    public const string TagMsgNameSet = "$tag_housezone_name_set";
    public const string TagMsgRadiusNotInt = "$tag_housezone_radius_not_int";
    public const string TagMsgRadiusInvalid = "$tag_housezone_radius_invalid";
    public const string TagMsgRadiusSet = "$tag_housezone_radius_set";
    public const string TagMsgZoneLeft = "$tag_housezone_left";

    public const string TagDefaultDisplayName = "$tag_housezone_default_name";

    public const string TagHoverDisplayOn = "$tag_housezone_display_on";
    public const string TagHoverDisplayOff = "$tag_housezone_display_off";
    public const string TagHoverDisplayShow = "$tag_housezone_display_show";
    public const string TagHoverDisplayHide = "$tag_housezone_display_hide";
    public const string TagMsgDisplayOn = "$tag_housezone_display_enabled";
    public const string TagMsgDisplayOff = "$tag_housezone_display_disabled";

    [Header("Trigger")]
    public CapsuleCollider m_triggerCollider = null;

    public CircleProjector circleProjector = null;

    public bool m_createTriggerIfMissing = true;

    [Header("Access")]
    public bool m_requireWardAccess = true;

    [Header("Switches")]
    public Switch m_nameSwitch = null;
    public Switch m_radiusSwitch = null;
    public Switch m_displaySwitch = null;

    [Header("Message")]
    public bool m_playStinger = true;

    // Hearthstone-style zone messages (single authoritative location per visit)
    public bool m_showLeaveMessage = true;
    /// <summary>
    /// Seconds that must pass after this zone last showed an enter message before it shows another.
    /// </summary>
    public float m_localZoneMessageCooldown = 4f;
    /// <summary>
    /// Minimum gap after any zone's enter message, checked against the static
    /// s_lastGlobalMessageTime shared by all instances.
    /// </summary>
    public float m_globalMessageCooldown = 2f;
    /// <summary>
    /// Longer gap applied only when the new enter text equals the last text shown by any zone.
    /// </summary>
    public float m_sameTextRepeatCooldown = 8f;
    /// <summary>
    /// Seconds between presence checks in Update; zero or less checks every frame.
    /// </summary>
    public float m_presenceCheckInterval = 0.1f;

    [Header("Connections")]
    public float m_connectionCacheInterval = 2f;
    public bool m_propagateNameToConnectedZones = true;
    public bool m_autoInheritNameFromConnectedZones = true;

    [Header("Input")]
    public int m_nameCharacterLimit = 64;
    public int m_radiusCharacterLimit = 8;

    private enum EditMode
    {
        None = 0,
        Radius = 1,
        Name = 2
    }

    private ZNetView m_nview = null;
    private Piece m_piece = null;


    /// <summary>
    /// Set by a switch just before the dialog opens and read by GetText and SetText to tell a name
    /// from a radius; SetText resets it.
    /// </summary>
    private EditMode m_editMode = EditMode.None;
    private float m_lastLocalZoneMessageTime = -999f;
    /// <summary>
    /// Name resolved on entry, kept so the leave message names the zone that was entered even if
    /// its name changed in between.
    /// </summary>
    private string m_lastEnteredResolvedName = string.Empty;
    private bool m_localPlayerInside = false;
    private float m_nextPresenceCheckTime = -999f;
    private readonly List<BuildPieceNamedZone> m_connectedZonesCache = new List<BuildPieceNamedZone>();
    private float m_connectedZonesCacheTime = -999f;
    private bool m_initialized = false;
    /// <summary>
    /// Visited flag for the breadth-first search; it lives on each zone and the queue is static, so
    /// only one search may run at a time.
    /// </summary>
    private bool m_tempChecked = false;

    /// <summary>
    /// Holds every zone whose Awake ran and whose OnDestroy has not; the connection search and
    /// cache invalidation scan it.
    /// </summary>
    private static readonly List<BuildPieceNamedZone> s_allZones = new List<BuildPieceNamedZone>();
    private static readonly Queue<BuildPieceNamedZone> s_bfsQueue = new Queue<BuildPieceNamedZone>();
    /// <summary>
    /// Shared by all zones so enter messages from neighbouring zones do not stack.
    /// </summary>
    private static float s_lastGlobalMessageTime = -999f;
    private static string s_lastGlobalMessageText = string.Empty;

    // ---------------------------------------------------------------------
    // Unity lifecycle
    // ---------------------------------------------------------------------

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();

        if (!s_allZones.Contains(this))
            s_allZones.Add(this);

        // Handlers are registered only when the ZNetView already has a valid ZDO; otherwise this
        // instance receives no name or radius RPCs.
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<string>(RpcSetName, RPC_SetName);
            m_nview.Register<int>(RpcSetRadius, RPC_SetRadius);
        }

        // Try auto-find CircleProjector on the prefab/object BEFORE doing anything else.
        EnsureCircleProjectorReference();

        // Setup switches
        SetupSwitches();

        // Early trigger setup so the zone already works in the placed/ghost-less state.
        EnsureTrigger();

        if (IsValid() && m_nview.IsOwner())
        {
            // Normalize radius defensively
            ZDO zdo = m_nview.GetZDO();
            // A missing key reads as 0, which is outside the allowed range, so a fresh piece gets
            // DefaultRadius written by its owner.
            int radius = zdo.GetInt(ZdoKeyRadius, 0);
            if (!IsRadiusAllowed(radius))
                zdo.Set(ZdoKeyRadius, DefaultRadius);
        }

        ApplyRadiusVisuals(GetRadius());
        RefreshAreaMarkerDefaultState();

        // Delay some heavier setup until the object/runtime stabilizes.
        InvokeRepeating("DelayedInitialize", 0.5f, 1f);
    }

    /// <summary>
    /// Repeats the Awake setup so references, switch callbacks and visuals are restored whenever
    /// the object is reactivated.
    /// </summary>
    private void OnEnable()
    {
        EnsureCircleProjectorReference();
        SetupSwitches();
        EnsureTrigger();
        ApplyRadiusVisuals(GetRadius());
        RefreshAreaMarkerDefaultState();
    }

    private void Start()
    {
        RefreshAreaMarkerDefaultState();
    }
    /// <summary>
    /// Throttles presence checks to one per m_presenceCheckInterval, e.g. at 0.1 s and 60 frames
    /// per second roughly every sixth frame runs one.
    /// </summary>
    private void Update()
    {
        if (Time.time < m_nextPresenceCheckTime)
            return;

        m_nextPresenceCheckTime = Time.time + m_presenceCheckInterval;
        UpdateLocalPlayerPresence();
    }

    private void OnDestroy()
    {
        // Removal keeps a destroyed zone out of searches; CancelInvoke stops a pending
        // DelayedInitialize.
        s_allZones.Remove(this);
        CancelInvoke();
    }

    // ---------------------------------------------------------------------
    // Setup
    // ---------------------------------------------------------------------

    private void SetupSwitches()
    {
        // Removing each handler before adding it keeps a single subscription although this runs
        // from Awake, OnEnable and DelayedInitialize; the hover callbacks are plain assignments
        // and need no such guard.
        if (m_nameSwitch != null)
        {
            m_nameSwitch.m_onUse -= OnUseNameSwitch;
            m_nameSwitch.m_onUse += OnUseNameSwitch;
            m_nameSwitch.m_onHover = GetNameSwitchHoverText;
        }

        if (m_radiusSwitch != null)
        {
            m_radiusSwitch.m_onUse -= OnUseRadiusSwitch;
            m_radiusSwitch.m_onUse += OnUseRadiusSwitch;
            m_radiusSwitch.m_onHover = GetRadiusSwitchHoverText;
        }

        if (m_displaySwitch != null)
        {
            m_displaySwitch.m_onUse -= OnUseDisplaySwitch;
            m_displaySwitch.m_onUse += OnUseDisplaySwitch;
            m_displaySwitch.m_onHover = GetDisplaySwitchHoverText;
        }
    }
    /// <summary>
    /// Driven by InvokeRepeating; the first call does the work and cancels the repeat, so
    /// m_initialized turns true about 0.5 seconds after Awake.
    /// </summary>
    private void DelayedInitialize()
    {
        if (m_initialized)
        {
            CancelInvoke("DelayedInitialize");
            return;
        }

        m_initialized = true;

        EnsureCircleProjectorReference();
        SetupSwitches();
        EnsureTrigger();
        ApplyRadiusVisuals(GetRadius());

        // Runs here rather than in Awake so other zones are already registered in s_allZones; the
        // called method acts only on the owner and only when no name is stored.
        if (m_autoInheritNameFromConnectedZones)
            TryInheritNameFromConnectedZones();

        // With m_initialized now true, a valid zone hides its marker while an invalid one keeps
        // showing it.
        RefreshAreaMarkerDefaultState();

        CancelInvoke("DelayedInitialize");
    }

    // ---------------------------------------------------------------------
    // Trigger
    // ---------------------------------------------------------------------

    private void EnsureTrigger()
    {
        // An assigned collider is only made a trigger; its radius comes later from
        // ApplyRadiusToTrigger.
        if (m_triggerCollider != null)
        {
            ConfigureTriggerCollider(m_triggerCollider);
            return;
        }

        // Inactive children are searched too; a capsule is added only when none exists and
        // m_createTriggerIfMissing allows it, and it gets a height of 20 while its radius comes
        // from ApplyRadiusVisuals.
        CapsuleCollider capsule = GetComponentInChildren<CapsuleCollider>(true);
        if (capsule == null && m_createTriggerIfMissing)
        {
            capsule = gameObject.AddComponent<CapsuleCollider>();
            capsule.height = 20f;
        }

        // Stays null when nothing was found or created, which turns off presence checks in
        // UpdateLocalPlayerPresence and IsPlayerInsideZone.
        m_triggerCollider = capsule;

        if (m_triggerCollider != null)
            ConfigureTriggerCollider(m_triggerCollider);
    }

    private void ConfigureTriggerCollider(CapsuleCollider capsule)
    {
        if (capsule == null) return;

        capsule.isTrigger = true;
    }

    private void EnsureCircleProjectorReference()
    {
        if (circleProjector != null) return;

        // 1) Specifieke plek gebruiken wanneer hij bekend is: AreaMarker
        Transform areaMarker = transform.Find("AreaMarker");
        if (areaMarker != null)
            circleProjector = areaMarker.GetComponent<CircleProjector>();

        // 2) Fallback: eerste CircleProjector op prefabroot of kinderen
        if (circleProjector == null)
            circleProjector = GetComponentInChildren<CircleProjector>(true);
    }

    private void RefreshAreaMarkerDefaultState()
    {
        EnsureCircleProjectorReference();
        if (circleProjector == null) return;

        // The marker shows until the zone is valid and DelayedInitialize has run, and is hidden
        // after that.
        bool shouldShow = !IsPlacedAndInitialized();
        SetAreaMarkerVisible(shouldShow);
    }

    private bool IsPlacedAndInitialized()
    {
        return IsValid() && m_initialized;
    }

    private void SetAreaMarkerVisible(bool visible)
    {
        EnsureCircleProjectorReference();
        if (circleProjector == null) return;

        GameObject markerObject = circleProjector.gameObject;
        if (markerObject != null && markerObject.activeSelf != visible)
            markerObject.SetActive(visible);
    }

    private bool IsAreaMarkerVisible()
    {
        EnsureCircleProjectorReference();
        return circleProjector != null && circleProjector.gameObject != null && circleProjector.gameObject.activeSelf;
    }

    private void UpdateLocalPlayerPresence()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_triggerCollider == null)
            return;

        // Reapplies the stored radius on every check, so a change written to the ZDO reaches the
        // trigger and projector within one interval.
        ApplyRadiusVisuals(GetRadius());
        bool inside = IsPlayerInsideZone(player);
        // Messages fire only when the state flips, not while the player stays inside or outside.
        if (inside == m_localPlayerInside)
            return;

        m_localPlayerInside = inside;

        if (inside)
        {
            // Stored before the enter message so the later leave message can reuse it.
            m_lastEnteredResolvedName = GetResolvedNetworkName();
            TryShowEnterMessage();
        }
        else
        {
            TryShowLeaveMessage();
            m_lastEnteredResolvedName = string.Empty;
        }
    }

    private bool IsPlayerInsideZone(Player player)
    {
        if (player == null || m_triggerCollider == null || !m_triggerCollider.enabled)
            return false;

        // Feet, chest (+0.9) and head (+1.6) heights are tested, and the player counts as inside
        // when any one of them is inside the capsule.
        Vector3 point = player.transform.position;
        Vector3 chest = point + Vector3.up * 0.9f;
        Vector3 head = point + Vector3.up * 1.6f;

        return IsPointInsideTrigger(point) || IsPointInsideTrigger(chest) || IsPointInsideTrigger(head);
    }

    private bool IsPointInsideTrigger(Vector3 point)
    {
        if (m_triggerCollider == null)
            return false;

        // ClosestPoint returns the point itself when it lies inside the collider, so a squared gap
        // of at most 0.0001 (0.01 units) means inside.
        Vector3 closest = m_triggerCollider.ClosestPoint(point);
        return (closest - point).sqrMagnitude <= 0.0001f;
    }
    private static bool IsRadiusAllowed(int radius)
    {
        return radius >= MinRadius && radius <= MaxRadius;
    }


    private void ApplyRadiusToTrigger(int radius)
    {
        if (m_triggerCollider == null)
            return;

        m_triggerCollider.radius = radius;
    }

    private void ApplyRadiusToProjector(int radius)
    {
        EnsureCircleProjectorReference();
        if (circleProjector == null)
            return;

        // Keeps the segment count at least 1 and leaves a larger configured count untouched.
        circleProjector.m_radius = radius;
        circleProjector.m_nrOfSegments = Mathf.Max(circleProjector.m_nrOfSegments, 1);
    }

    private void ApplyRadiusVisuals(int radius)
    {
        ApplyRadiusToTrigger(radius);
        ApplyRadiusToProjector(radius);
    }

    // ---------------------------------------------------------------------
    // Switch logic
    // ---------------------------------------------------------------------

    private bool OnUseNameSwitch(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (!IsValid()) return false;

        // A failed ward check returns true, so the use counts as handled but no dialog opens;
        // false is returned only when the zone or TextInput is missing.
        if (m_requireWardAccess && !PrivateArea.CheckAccess(transform.position, 0f, true, false))
            return true;

        if (TextInput.instance == null)
            return false;

        // The mode must be set before RequestText, because the dialog reads GetText for its
        // initial value and later passes the result to SetText.
        m_editMode = EditMode.Name;
        TextInput.instance.RequestText(this, Localize(TagInputTitleName), m_nameCharacterLimit);
        return true;
    }

    private bool OnUseRadiusSwitch(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (!IsValid()) return false;

        if (m_requireWardAccess && !PrivateArea.CheckAccess(transform.position, 0f, true, false))
            return true;

        if (TextInput.instance == null)
            return false;

        m_editMode = EditMode.Radius;
        TextInput.instance.RequestText(this, Localize(TagInputTitleRadius), m_radiusCharacterLimit);
        return true;
    }
    private bool OnUseDisplaySwitch(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (!IsValid()) return false;

        // The display toggle is local: it changes only this client's marker and sends no RPC and
        // writes no ZDO value.
        if (m_requireWardAccess && !PrivateArea.CheckAccess(transform.position, 0f, true, false))
            return true;

        EnsureCircleProjectorReference();
        if (circleProjector == null) return false;

        // Flips whatever state the marker has now, including the default that
        // RefreshAreaMarkerDefaultState chose.
        bool shouldShow = !IsAreaMarkerVisible();
        SetAreaMarkerVisible(shouldShow);

        ShowCenterMessage(shouldShow ? TagMsgDisplayOn : TagMsgDisplayOff);
        return true;
    }

    private string GetPieceName()
    {
        return m_piece != null ? m_piece.m_name : string.Empty;
    }
    private string GetNameSwitchHoverText()
    {
        if (!IsValid()) return string.Empty;

        // The $KEY_Use and $tag tokens stay inside the string and are resolved by a single
        // Localize call on the whole text.
        string hover = $"{GetPieceName()}: {GetDisplayName()}\n" +
                       "[<color=yellow><b>$KEY_Use</b></color>] $tag_housezone_set_name"; 
        return Localize(hover);
    }

    private string GetRadiusSwitchHoverText()
    {
        if (!IsValid()) return string.Empty;

        int radius = GetRadius();
        // Shows current and maximum radius, e.g. 15/50 for a fresh piece.
        string hover = $"{GetPieceName()}: {GetDisplayName()}\n" +
                       "[<color=yellow><b>$KEY_Use</b></color>] $tag_housezone_set_radius" 
                       + " <color=yellow><b>Radius: </b></color>" +
                       radius.ToString(CultureInfo.InvariantCulture) +
                       "/" +
                       MaxRadius.ToString(CultureInfo.InvariantCulture);
        return Localize(hover);
    }

    private string GetDisplaySwitchHoverText()
    {
        if (!IsValid()) return string.Empty;

        bool visible = IsAreaMarkerVisible();

        string action = visible ? TagHoverDisplayHide : TagHoverDisplayShow;
        string hover = $"{GetPieceName()}: {GetDisplayName()}\n" +
                       "[<color=yellow><b>$KEY_Use</b></color>] " + action + "\n";
        return Localize(hover);
    }

    public string GetText()
    {
        if (!IsValid()) return string.Empty;

        // Name mode prefills the dialog with this zone's own stored name, not a name resolved from
        // a neighbour.
        if (m_editMode == EditMode.Name)
            return GetZoneNameRaw();

        if (m_editMode == EditMode.Radius)
            return GetRadius().ToString(CultureInfo.InvariantCulture);

        return string.Empty;
    }

    /// <summary>
    /// The mode is reset after either branch so a later dialog cannot reuse it; an invalid zone
    /// returns early and leaves the mode as it was.
    /// </summary>
    public void SetText(string text)
    {
        if (!IsValid()) return;

        if (m_editMode == EditMode.Name)
        {
            SetNameFromInput(text);
        }
        else if (m_editMode == EditMode.Radius)
        {
            SetRadiusFromInput(text);
        }

        m_editMode = EditMode.None;
    }

    // ---------------------------------------------------------------------
    // Validation / apply
    // ---------------------------------------------------------------------

    private void SetNameFromInput(string text)
    {
        // Null or whitespace-only input is refused with a message; other input is trimmed and cut
        // to m_nameCharacterLimit, e.g. 70 characters become the first 64.
        string trimmed = (text ?? string.Empty).Trim();

        if (string.IsNullOrEmpty(trimmed))
        {
            ShowCenterMessage(TagMsgNameEmpty);
            return;
        }

        if (trimmed.Length > m_nameCharacterLimit)
            trimmed = trimmed.Substring(0, m_nameCharacterLimit);

        // The handler trims and truncates again, so the owner enforces the limit on any incoming
        // name.
        m_nview.InvokeRPC(RpcSetName, trimmed);
        ShowCenterMessage(TagMsgNameSet + ": " + trimmed);
    }

    private void SetRadiusFromInput(string text)
    {
        string trimmed = (text ?? string.Empty).Trim();

        int radius;
        // Integer style with the invariant culture accepts "12" and a sign, so "-3" parses but
        // then fails the range check, while "12.5" and "12m" fail parsing.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out radius))
        {
            ShowCenterMessage(TagMsgRadiusNotInt);
            return;
        }

        if (!IsRadiusAllowed(radius))
        {
            ShowCenterMessage(TagMsgRadiusInvalid);
            return;
        }

        // Applied locally before the RPC so trigger and marker change at once; the next presence
        // check reapplies the ZDO value, so the change holds only once the ZDO stores it.
        ApplyRadiusVisuals(radius);
        m_nview.InvokeRPC(RpcSetRadius, radius);
        ShowCenterMessage(TagMsgRadiusSet + ": " + radius.ToString(CultureInfo.InvariantCulture) + "m");
    }

    // ---------------------------------------------------------------------
    // RPC / persistence
    // ---------------------------------------------------------------------

    private void RPC_SetName(long sender, string name)
    {
        // Only the ZDO owner writes. Unlike the input path, an empty name is stored here, which
        // clears this zone's own name.
        if (!IsValid() || !m_nview.IsOwner()) return;

        string trimmed = (name ?? string.Empty).Trim();
        if (trimmed.Length > m_nameCharacterLimit)
            trimmed = trimmed.Substring(0, m_nameCharacterLimit);

        m_nview.GetZDO().Set(ZdoKeyName, trimmed);

        // Empty names are not spread, so clearing one zone leaves its neighbours named.
        if (m_propagateNameToConnectedZones && !string.IsNullOrEmpty(trimmed))
            PropagateNameToConnectedZones(trimmed);

        InvalidateConnectionCacheAroundThis();
    }

    private void RPC_SetRadius(long sender, int radius)
    {
        if (!IsValid() || !m_nview.IsOwner()) return;
        // Out-of-range values are dropped without a message; the input path has already told the
        // user.
        if (!IsRadiusAllowed(radius)) return;

        m_nview.GetZDO().Set(ZdoKeyRadius, radius);
        ApplyRadiusVisuals(radius);
        // Uses the new radius, so zones that now overlap rebuild their connected lists on next
        // use.
        InvalidateConnectionCacheAroundThis();

        // If this piece lost its own name, it may still inherit from neighbors after connection changes.
        if (m_autoInheritNameFromConnectedZones && string.IsNullOrEmpty(GetZoneNameRaw()))
            TryInheritNameFromConnectedZones();
    }

    // ---------------------------------------------------------------------
    // Data helpers
    // ---------------------------------------------------------------------

    public bool IsValid()
    {
        // Every ZDO access below depends on this; when it is false, getters return defaults and
        // the switch handlers and RPCs do nothing.
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO() != null;
    }

    public int GetRadius()
    {
        if (!IsValid())
            return DefaultRadius;

        int radius = m_nview.GetZDO().GetInt(ZdoKeyRadius, DefaultRadius);
        if (!IsRadiusAllowed(radius))
            return DefaultRadius;

        return radius;
    }

    public string GetZoneNameRaw()
    {
        if (!IsValid())
            return string.Empty;

        return m_nview.GetZDO().GetString(ZdoKeyName, string.Empty);
    }

    public string GetZoneName()
    {
        return GetZoneNameRaw();
    }

    /// <summary>
    /// Falls back from the resolved network name to the localized piece name, then to the default
    /// tag; the first step runs a forced connection search whenever this zone has no name of its
    /// own.
    /// </summary>
    public string GetDisplayName()
    {
        string resolved = GetResolvedNetworkName();
        if (!string.IsNullOrEmpty(resolved))
            return resolved;

        if (m_piece != null)
            return Localization.instance.Localize(m_piece.m_name);

        return Localize(TagDefaultDisplayName);
    }

    private void TryShowEnterMessage()
    {
        string name = GetResolvedNetworkName();
        if (string.IsNullOrWhiteSpace(name))
            return;

        float now = Time.time;

        // The gates run in order: this zone's cooldown, the shared gap, then the repeat rule. E.g.
        // entering a zone named X at 10 s and another named X at 13 s passes the 2 s shared gap
        // but is blocked by the 8 s repeat rule; at 19 s it shows.
        if (now - m_lastLocalZoneMessageTime < m_localZoneMessageCooldown)
            return;

        if (now - s_lastGlobalMessageTime < m_globalMessageCooldown)
            return;

        if (s_lastGlobalMessageText == name && now - s_lastGlobalMessageTime < m_sameTextRepeatCooldown)
            return;

        // All three timers advance only when a message is actually shown.
        m_lastLocalZoneMessageTime = now;
        s_lastGlobalMessageTime = now;
        s_lastGlobalMessageText = name;

        ShowBiomeLikeMessage(name, m_playStinger);
    }

    private void TryShowLeaveMessage()
    {
        // Leave messages use no cooldowns and go to the centre of the screen instead of the
        // banner.
        if (!m_showLeaveMessage)
            return;

        string name = m_lastEnteredResolvedName;
        if (string.IsNullOrWhiteSpace(name))
            name = GetResolvedNetworkName();

        if (string.IsNullOrWhiteSpace(name))
            return;

        ShowCenterMessage(TagMsgZoneLeft + ": " + name);
    }

    private void ShowBiomeLikeMessage(string text, bool playStinger)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;

        // Prefers the biome discovery banner and falls back to a centre-screen message through the
        // local player when no MessageHud exists.
        if (MessageHud.instance != null)
        {
            MessageHud.instance.ShowBiomeFoundMsg(Localize(text), playStinger);
            return;
        }

        ShowCenterMessage(text);
    }

    private void ShowCenterMessage(string text)
    {
        if (Player.m_localPlayer != null)
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, Localize(text));
    }

    private string Localize(string text)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        // Without a Localization instance the raw text is returned, so tags show unresolved.
        if (Localization.instance == null)
            return text;

        return Localization.instance.Localize(text);
    }

    private bool Overlaps(BuildPieceNamedZone other)
    {
        if (other == null || other == this) return false;

        // Horizontal distance only, so height never separates zones; e.g. radii 15 and 10 with
        // centres 20 apart overlap because 20 <= 25.
        float distance = Utils.DistanceXZ(transform.position, other.transform.position);
        return distance <= (GetRadius() + other.GetRadius());
    }

    private void InvalidateOwnConnectionCache()
    {
        m_connectedZonesCacheTime = -999f;
    }

    /// <summary>
    /// Clears the caches of this zone and of each zone overlapping it under current radii; zones
    /// reached only through a longer chain keep theirs until m_connectionCacheInterval expires.
    /// </summary>
    private void InvalidateConnectionCacheAroundThis()
    {
        InvalidateOwnConnectionCache();

        for (int i = 0; i < s_allZones.Count; i++)
        {
            BuildPieceNamedZone zone = s_allZones[i];
            if (zone == null) continue;
            if (zone == this || Overlaps(zone))
                zone.InvalidateOwnConnectionCache();
        }
    }

    /// <summary>
    /// Breadth-first search over the overlap graph, so a zone reached through a chain is included
    /// even when it does not touch this one. This zone is marked visited first and never appears in
    /// the result, and invalid zones are neither included nor searched through. The list returned
    /// is the cache itself, so callers must not keep or modify it across calls.
    /// </summary>
    private List<BuildPieceNamedZone> GetConnectedZones(bool forceUpdate)
    {
        if (!forceUpdate && Time.time - m_connectedZonesCacheTime <= m_connectionCacheInterval)
            return m_connectedZonesCache;

        m_connectedZonesCache.Clear();

        // Flags persist on the objects between searches, so all of them are cleared before
        // starting.
        for (int i = 0; i < s_allZones.Count; i++)
        {
            BuildPieceNamedZone zone = s_allZones[i];
            if (zone != null)
                zone.m_tempChecked = false;
        }

        s_bfsQueue.Clear();

        m_tempChecked = true;
        s_bfsQueue.Enqueue(this);

        while (s_bfsQueue.Count > 0)
        {
            BuildPieceNamedZone curr = s_bfsQueue.Dequeue();

            for (int i = 0; i < s_allZones.Count; i++)
            {
                BuildPieceNamedZone other = s_allZones[i];
                // Every dequeued zone scans the whole registry, so the cost grows with the square
                // of the zone count.
                if (other == null || other.m_tempChecked || !other.IsValid())
                    continue;

                if (curr.Overlaps(other))
                {
                    other.m_tempChecked = true;
                    s_bfsQueue.Enqueue(other);
                    m_connectedZonesCache.Add(other);
                }
            }
        }

        m_connectedZonesCacheTime = Time.time;
        return m_connectedZonesCache;
    }

    private BuildPieceNamedZone FindBestNamedConnectedZone()
    {
        // Keeps the connected zone with a non-blank name nearest in XZ; on equal distance the
        // earlier one wins, and null means no named neighbour.
        BuildPieceNamedZone best = null;
        float bestDistance = float.MaxValue;

        // Forced so the result reflects current radii and positions rather than a list up to
        // m_connectionCacheInterval old.
        List<BuildPieceNamedZone> connected = GetConnectedZones(true);
        for (int i = 0; i < connected.Count; i++)
        {
            BuildPieceNamedZone zone = connected[i];
            if (zone == null)
                continue;

            string raw = zone.GetZoneNameRaw();
            if (string.IsNullOrWhiteSpace(raw))
                continue;

            float dist = Utils.DistanceXZ(transform.position, zone.transform.position);
            if (dist < bestDistance)
            {
                bestDistance = dist;
                best = zone;
            }
        }

        return best;
    }

    private string GetResolvedNetworkName()
    {
        // An own name wins even when neighbours carry other names; only a blank one falls back to
        // the nearest named neighbour.
        string own = GetZoneName();
        if (!string.IsNullOrWhiteSpace(own))
            return own;

        BuildPieceNamedZone best = FindBestNamedConnectedZone();
        if (best != null)
            return best.GetZoneName();

        return string.Empty;
    }

    private void TryInheritNameFromConnectedZones()
    {
        // Writes only on the owner and only into an empty name, so inheritance never replaces an
        // explicit name.
        if (!IsValid() || !m_nview.IsOwner())
            return;

        if (!string.IsNullOrWhiteSpace(GetZoneNameRaw()))
            return;

        BuildPieceNamedZone best = FindBestNamedConnectedZone();
        if (best == null)
            return;

        string inherited = best.GetZoneNameRaw();
        if (string.IsNullOrWhiteSpace(inherited))
            return;

        // A one-time copy; a later rename of the neighbour reaches this zone only through
        // propagation.
        m_nview.GetZDO().Set(ZdoKeyName, inherited);
        InvalidateConnectionCacheAroundThis();
    }

    private void PropagateNameToConnectedZones(string newName)
    {
        if (string.IsNullOrWhiteSpace(newName))
            return;

        if (IsValid() && m_nview.IsOwner())
            m_nview.GetZDO().Set(ZdoKeyName, newName);

        // Only connected zones whose ZDO this instance owns are renamed; others keep their stored
        // name, though blank ones still resolve it through GetResolvedNetworkName.
        List<BuildPieceNamedZone> connected = GetConnectedZones(true);
        for (int i = 0; i < connected.Count; i++)
        {
            BuildPieceNamedZone zone = connected[i];
            if (zone == null || !zone.IsValid() || !zone.m_nview.IsOwner())
                continue;

            zone.m_nview.GetZDO().Set(ZdoKeyName, newName);
            zone.InvalidateOwnConnectionCache();
        }

        InvalidateOwnConnectionCache();
    }

}
