/*
 * Turns a placed piece into a named circular zone with an adjustable radius, and shows the zone's
 * name as a banner when the local player walks in. Persistent settings (name, radius, enabled
 * flag, marker visibility and message cooldown, plus write stamps) live in the object's ZDO. Hover
 * keys, interact modifiers and text dialogs send RPCs, and only the owning peer writes those
 * values. Every live instance sits in a static list that a breadth-first search walks to find each
 * mark's network of linked, enabled marks. That network is cached briefly and used to pick the
 * newest name and cooldown shared across linked marks. Update polls the range keys while the mark
 * is hovered and tests the local player against the trigger capsule at a fixed interval.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

/// <summary>
/// Only one per object, matching the single set of RPC names each instance registers on the
/// object's ZNetView.
/// </summary>
[DisallowMultipleComponent]
public class BrivovelHearthMark : MonoBehaviour, TextReceiver, Hoverable, Interactable
{
    /// <summary>
    /// RPC names registered in Awake; senders and the registered handlers must use the same strings
    /// and argument types.
    /// </summary>
    public const string RpcSetName            = "RPC_BrivovelHearthMark_SetName";
    public const string RpcSetRadius          = "RPC_BrivovelHearthMark_SetRadius";
    public const string RpcSetEnabled         = "RPC_BrivovelHearthMark_SetEnabled";
    public const string RpcSetAreaMarkerVisible = "RPC_BrivovelHearthMark_SetAreaMarkerVisible";
    public const string RpcSetMessageCooldown = "RPC_BrivovelHearthMark_SetMessageCooldown";

    /// <summary>
    /// ZDO keys holding the persistent state; every getter supplies a default, so an object missing
    /// a key reads that default instead of failing.
    /// </summary>
    public const string ZdoKeyName           = "brivovel_hearth_mark_name";
    public const string ZdoKeyNameStamp      = "brivovel_hearth_mark_name_stamp";
    public const string ZdoKeyRadius         = "brivovel_hearth_mark_radius";
    public const string ZdoKeyEnabled        = "brivovel_hearth_mark_enabled";
    public const string ZdoKeyInitialized    = "brivovel_hearth_mark_initialized";
    public const string ZdoKeyAreaMarkerVisible = "brivovel_hearth_mark_area_marker_visible";
    public const string ZdoKeyMessageCooldownSeconds = "brivovel_hearth_mark_message_cooldown_seconds";
    public const string ZdoKeyMessageCooldownStamp   = "brivovel_hearth_mark_message_cooldown_stamp";

    /// <summary>
    /// Radius limits in meters: GetRadius and every setter clamp into 1..50, and the +/- keys move
    /// by RadiusStep.
    /// </summary>
    public const float DefaultRadius = 15f;
    public const float MinRadius = 1f;
    public const float MaxRadius = 50f;
    public const float RadiusStep = 1f;

    /// <summary>
    /// Limits in minutes for the cooldown dialog; the stored value is seconds and is clamped to
    /// 60..86400, which is the same 1..1440 minute span.
    /// </summary>
    public const float DefaultMessageCooldownMinutes = 10f;
    public const float MinMessageCooldownMinutes = 1f;
    public const float MaxMessageCooldownMinutes = 1440f;

    /// <summary>
    /// Vertical offset applied to both ends of every connection beam, so beams run slightly below
    /// each mark's pivot.
    /// </summary>
    private const float ConnectionBeamHeight = -0.15f;

    public CircleProjector m_areaMarker;
    public GameObject m_connectEffect;
    public GameObject m_inRangeEffect;

    [Header("Visual state")]
    public GameObject m_enabledVisual;
    public GameObject m_disabledVisual;

    [Header("Trigger")]
    public CapsuleCollider m_triggerCollider;

    /// <summary>
    /// Last fallback for GetDisplayName, used when there is neither a zone name nor a piece name.
    /// </summary>
    public string m_name = "$tag_hearthmark_name_bal";

    [Header("Range")]
    public float m_radius = DefaultRadius;
    /// <summary>
    /// Seconds a cached connection list stays fresh before GetConnectedAreas rebuilds it.
    /// </summary>
    public float m_updateConnectionsInterval = 2f;

    public EffectList m_enableEffect = new EffectList();
    public EffectList m_disableEffect = new EffectList();
    public bool m_createTriggerIfMissing = true;

    [Header("Access")]
    public bool m_requireWardAccess = true;

    [Header("Message")]
    public bool m_playStinger = true;
    /// <summary>
    /// Read only as the cooldown fallback when the ZDO is unavailable; with a valid ZDO the stored
    /// seconds are used instead.
    /// </summary>
    public float m_localZoneMessageCooldown = 900f;
    /// <summary>
    /// Minimum seconds between any two zone banners on this client, checked against a static
    /// timestamp shared by all marks.
    /// </summary>
    public float m_globalMessageCooldown = 2f;
    public float m_sameTextRepeatCooldown = 16f;
    /// <summary>
    /// Seconds between presence checks; 0.1 gives about ten checks per second.
    /// </summary>
    public float m_presenceCheckInterval = 0.1f;

    [Header("Input")]
    public int m_nameCharacterLimit = 64;
    public int m_radiusCharacterLimit = 8;
    public int m_cooldownCharacterLimit = 8;

    private ZNetView m_nview;
    private Piece m_piece;
    /// <summary>
    /// Beam objects, one per directly linked mark and index-aligned with the neighbor list that
    /// StartConnectionEffects rebuilds.
    /// </summary>
    private readonly List<GameObject> m_connectionInstances = new List<GameObject>();
    /// <summary>
    /// Cached network returned directly by GetConnectedAreas, so callers hold the same list that
    /// the next refresh clears and refills.
    /// </summary>
    private readonly List<BrivovelHearthMark> m_connectedAreas = new List<BrivovelHearthMark>();
    private EditMode m_editMode = EditMode.None;
    /// <summary>
    /// Starting at -1000 makes the first GetConnectedAreas call rebuild the list.
    /// </summary>
    private float m_connectionUpdateTime = -1000f;
    /// <summary>
    /// Set by GetHoverText; HandleRangeInput accepts keys only within 0.25 seconds of it.
    /// </summary>
    private float m_lastHoverTime = -1000f;
    /// <summary>
    /// Negative infinity lets the first entry into the zone pass the per-mark cooldown check.
    /// </summary>
    private float m_lastLocalZoneMessageTime = float.NegativeInfinity;
    private float m_nextPresenceCheckTime = -999f;
    private bool m_localPlayerInside;
    /// <summary>
    /// Resolved name captured on entry, cleared on exit and when the mark is disabled.
    /// </summary>
    private string m_lastEnteredResolvedName = string.Empty;

    /// <summary>
    /// Every live instance, added in Awake and removed in OnDestroy; searches, beam building and
    /// cache invalidation all scan it.
    /// </summary>
    private static readonly List<BrivovelHearthMark> s_all = new List<BrivovelHearthMark>();
    /// <summary>
    /// Static, so a banner from any one mark throttles banners from every other mark on this
    /// client.
    /// </summary>
    private static float s_lastGlobalMessageTime = -999f;
    private static string s_lastGlobalMessageText = string.Empty;
    /// <summary>
    /// Visited flag for the breadth-first search, reset on all instances at the start of each
    /// search.
    /// </summary>
    private bool m_tempChecked;

    // ------------------------------------------------------------------ //

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();

        // Added before the validity check, so marks without a valid view are also listed;
        // IsValidMark filters them out of searches.
        if (!s_all.Contains(this))
            s_all.Add(this);

        if (m_nview == null || !m_nview.IsValid())
            return;

        // Handler signatures must match the InvokeRPC calls: name and stamp, radius, two bools,
        // and seconds and stamp.
        m_nview.Register<string, long>(RpcSetName, RPC_SetName);
        m_nview.Register<float>       (RpcSetRadius,  RPC_SetRadius);
        m_nview.Register<bool>        (RpcSetEnabled, RPC_SetEnabled);
        m_nview.Register<bool>        (RpcSetAreaMarkerVisible, RPC_SetAreaMarkerVisible);
        m_nview.Register<float, long>(RpcSetMessageCooldown, RPC_SetMessageCooldown);

        // Only the owner seeds defaults, and only once; the initialized flag keeps a reloaded
        // piece from overwriting its stored edits. The radius comes from the prefab field clamped,
        // for example 15.
        if (m_nview.IsOwner() && m_nview.GetZDO().GetInt(ZdoKeyInitialized, 0) == 0)
        {
            m_nview.GetZDO().Set(ZdoKeyInitialized, 1);
            m_nview.GetZDO().Set(ZdoKeyRadius, Mathf.Clamp(m_radius, MinRadius, MaxRadius));
            m_nview.GetZDO().Set(ZdoKeyName, string.Empty);
            m_nview.GetZDO().Set(ZdoKeyNameStamp, 0L);
            m_nview.GetZDO().Set(ZdoKeyEnabled, true);
            m_nview.GetZDO().Set(ZdoKeyAreaMarkerVisible, false);
            // The default of 10 minutes is stored as 600 seconds.
            m_nview.GetZDO().Set(ZdoKeyMessageCooldownSeconds, DefaultMessageCooldownMinutes * 60f);
            m_nview.GetZDO().Set(ZdoKeyMessageCooldownStamp, 0L);
        }

        // The marker and trigger are found first, because ApplyRadiusVisuals writes the radius
        // into both.
        EnsureAreaMarker();
        EnsureTrigger();

        if (m_areaMarker != null)
        {
            m_areaMarker.m_radius = GetRadius();
            // At load the marker is shown only when the mark is enabled and the persistent-visible
            // flag is set; otherwise it appears only while hovered.
            m_areaMarker.gameObject.SetActive(IsEnabled() && IsAreaMarkerVisiblePersistent());
        }

        if (m_inRangeEffect != null) m_inRangeEffect.SetActive(false);

        ApplyRadiusVisuals(GetRadius());
        UpdateVisualState();
    }

    private void OnDestroy()
    {
        // Destroys beam children, leaves s_all, then clears every other mark's cache so no cached
        // network keeps this instance. CancelInvoke drops any pending HideMarker or
        // StopConnectionEffects call.
        StopConnectionEffects();
        s_all.Remove(this);
        InvalidateAllConnectionCaches();
        CancelInvoke();
    }

    private void Update()
    {
        HandleRangeInput();

        // Throttles presence checks to m_presenceCheckInterval, while range keys are polled every
        // frame.
        if (Time.time >= m_nextPresenceCheckTime)
        {
            m_nextPresenceCheckTime = Time.time + m_presenceCheckInterval;
            UpdateLocalPlayerPresence();
        }
    }

    // ------------------------------------------------------------------ //
    //  Hoverable / Interactable
    // ------------------------------------------------------------------ //

    public string GetHoverName()  => GetDisplayName();
    public float  GetHoverOffset() => 0f;

    /// <summary>
    /// Runs each frame while the mark is hovered. It records the hover time that unlocks the +/-
    /// keys and, when enabled, flashes the marker and beams. Without ward access only the name and
    /// a no-access line are returned.
    /// </summary>
    public string GetHoverText()
    {
        if (!IsValid())
            return string.Empty;

        m_lastHoverTime = Time.time;

        if (IsEnabled())
        {
            ShowAreaMarker();
            PokeConnectionEffects();
        }

        if (m_requireWardAccess && !PrivateArea.CheckAccess(transform.position, 0f, false, false))
            return Localize(GetDisplayName() + "\n$tag_hearthmark_no_access_bal");

        StringBuilder text = new StringBuilder(256);
        text.Append(GetDisplayName());
        text.Append(" <color=orange><b>(");
        text.Append(IsEnabled() ? "$tag_hearthmark_state_on_bal" : "$tag_hearthmark_state_off_bal");
        text.Append(")</b></color>");

        AppendAction(text, "$KEY_Use",                    "$tag_hearthmark_set_name_bal", null);
        AppendAction(text, "Shift + $KEY_Use",            IsEnabled() ? "$tag_hearthmark_disable_bal" : "$tag_hearthmark_enable_bal", null);
        AppendAction(text, "Alt + $KEY_Use",             IsAreaMarkerVisiblePersistent() ? "$tag_hearthmark_marker_hide_bal" : "$tag_hearthmark_marker_show_bal", null);
        // Shows the network-resolved cooldown in whole minutes, so 600 seconds reads "10m", and
        // the range as current over maximum, for example "15/50m".
        AppendAction(text, "Ctrl + $KEY_Use",            "$tag_hearthmark_set_cooldown_bal", Mathf.RoundToInt(GetResolvedNetworkMessageCooldownSeconds() / 60f).ToString() + "m");
        AppendAction(text, "+ / -",                      "$tag_hearthmark_adjust_range_bal",
                     Mathf.RoundToInt(GetRadius()).ToString() + "/" + Mathf.RoundToInt(MaxRadius).ToString() + "m");

        // The network list includes this mark, so the count line appears only when at least one
        // other mark is linked.
        int connectedCount = GetConnectedAreas().Count;
        if (connectedCount > 1)
            text.Append("\n<color=grey>$tag_hearthmark_connected_bal: ").Append(connectedCount).Append("</color>");

        if (!IsEnabled())
            text.Append("\n<color=grey>$tag_hearthmark_disabled_hint_bal</color>");

        return Localize(text.ToString());
    }

    /// <summary>
    /// Hold presses are ignored. A failed access check still returns true, so the press is consumed
    /// with no change. Modifiers are checked in the order Ctrl, Alt, then the alt flag passed in
    /// (shown as Shift in the hover text), and a plain use opens the rename dialog. If Ctrl and Alt
    /// are both held, Ctrl wins.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        if (!IsValid()) return false;

        if (m_requireWardAccess && !PrivateArea.CheckAccess(transform.position, 0f, true, false))
            return true;

        if (IsCtrlHeld())
        {
            RequestMessageCooldownInput();
            return true;
        }

        if (IsAltHeld())
        {
            ToggleAreaMarkerVisible(user);
            return true;
        }

        if (alt)
        {
            ToggleNetworkEnabled(user);
            return true;
        }

        RequestNameInput();
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>
    /// Writes one "[key] label" line; the ": value" part is added only when value is non-empty.
    /// </summary>
    private static void AppendAction(StringBuilder text, string key, string label, string value)
    {
        text.Append("\n[<color=yellow><b>").Append(key).Append("</b></color>] ").Append(label);
        if (!string.IsNullOrEmpty(value))
            text.Append(" : <color=yellow><b>").Append(value).Append("</b></color>");
    }

    // ------------------------------------------------------------------ //
    //  State
    // ------------------------------------------------------------------ //

    public bool IsEnabled()
        => IsValid() && m_nview.GetZDO().GetBool(ZdoKeyEnabled, true);

    /// <summary>
    /// Defaults to hidden when the key is absent.
    /// </summary>
    private bool IsAreaMarkerVisiblePersistent()
        => IsValid() && m_nview.GetZDO().GetBool(ZdoKeyAreaMarkerVisible, false);

    /// <summary>
    /// Both paths clamp to 60..86400 seconds, so a stored 30 reads back as 60.
    /// </summary>
    public float GetMessageCooldownSeconds()
    {
        if (!IsValid())
            return Mathf.Clamp(m_localZoneMessageCooldown, 60f, 86400f);

        float seconds = m_nview.GetZDO().GetFloat(ZdoKeyMessageCooldownSeconds, DefaultMessageCooldownMinutes * 60f);
        return Mathf.Clamp(seconds, 60f, 86400f);
    }

    /// <summary>
    /// Minutes form used to prefill the cooldown dialog.
    /// </summary>
    private float GetMessageCooldownMinutes() => GetMessageCooldownSeconds() / 60f;

    // ------------------------------------------------------------------ //
    //  Networking
    // ------------------------------------------------------------------ //

    public void ClaimOwnershipIfNeeded()
    {
        // Claims ownership only when nobody owns the object, so an existing owner keeps it.
        if (m_nview != null && m_nview.IsValid() && !m_nview.HasOwner())
            m_nview.ClaimOwnership();
    }

    /// <summary>
    /// The stamp travels with the name so RPC_SetName can drop writes older than the stored one.
    /// </summary>
    public void InvokeSetName(string name, long stamp)
    {
        if (m_nview != null && m_nview.IsValid())
            m_nview.InvokeRPC(RpcSetName, name, stamp);
    }

    public void InvokeSetMessageCooldown(float seconds, long stamp)
    {
        if (m_nview != null && m_nview.IsValid())
            m_nview.InvokeRPC(RpcSetMessageCooldown, seconds, stamp);
    }

    /// <summary>
    /// Does nothing while the mark is disabled. Ownership is claimed first if the object is
    /// unowned, so the RPC has an owner to apply it. The player message reports the intended state
    /// before the owner has applied it.
    /// </summary>
    private void ToggleAreaMarkerVisible(Humanoid user)
    {
        if (!IsValid() || !IsEnabled())
            return;

        bool visible = !IsAreaMarkerVisiblePersistent();
        if (!m_nview.HasOwner())
            m_nview.ClaimOwnership();

        m_nview.InvokeRPC(RpcSetAreaMarkerVisible, visible);

        Player player = user as Player;
        if (player != null)
        {
            player.Message(MessageHud.MessageType.Center,
                visible ? "$tag_hearthmark_marker_enabled_bal" : "$tag_hearthmark_marker_disabled_bal",
                0, null);
        }
    }

    /// <summary>
    /// Only the owner writes the flag and refreshes the marker; the handler returns early on
    /// non-owners.
    /// </summary>
    private void RPC_SetAreaMarkerVisible(long sender, bool visible)
    {
        if (!IsValid() || !m_nview.IsOwner())
            return;

        m_nview.GetZDO().Set(ZdoKeyAreaMarkerVisible, visible);
        ApplyAreaMarkerVisibleState();
    }

    /// <summary>
    /// The marker is active only when both the enabled flag and the persistent-visible flag are
    /// set, and its radius is refreshed each time.
    /// </summary>
    private void ApplyAreaMarkerVisibleState()
    {
        EnsureAreaMarker();
        if (m_areaMarker == null)
            return;

        bool visible = IsEnabled() && IsAreaMarkerVisiblePersistent();
        m_areaMarker.m_radius = GetRadius();
        m_areaMarker.gameObject.SetActive(visible);
    }

    /// <summary>
    /// When the mark is enabled, its network is rebuilt and every member is disabled. When it is
    /// disabled, only this mark is enabled, because a disabled mark's network is just itself.
    /// Example: with A, B and C linked, Shift+use on B disables all three; a later Shift+use on A
    /// enables A alone.
    /// </summary>
    private void ToggleNetworkEnabled(Humanoid user)
    {
        if (!IsValid())
            return;

        bool enabled = !IsEnabled();
        List<BrivovelHearthMark> areas = IsEnabled() ? new List<BrivovelHearthMark>(GetConnectedAreas(true)) : new List<BrivovelHearthMark> { this };

        for (int i = 0; i < areas.Count; i++)
        {
            BrivovelHearthMark mark = areas[i];
            if (mark == null || !mark.IsValid())
                continue;
            // Each unowned member is claimed so its owner-only handler has somewhere to run.
            if (!mark.m_nview.HasOwner())
                mark.m_nview.ClaimOwnership();
            mark.m_nview.InvokeRPC(RpcSetEnabled, enabled);
        }

        Player player = user as Player;
        if (player != null)
        {
            player.Message(MessageHud.MessageType.Center,
                enabled ? "$tag_hearthmark_msg_enabled_bal" : "$tag_hearthmark_msg_disabled_bal",
                0, null);
        }
    }

    /// <summary>
    /// Runs only on the owner. Disabling clears presence, so a later enable counts as a fresh
    /// entry. Every cache is invalidated because the enabled flag changes which marks link. Enable
    /// and disable effects play only when the value actually changed.
    /// </summary>
    private void RPC_SetEnabled(long sender, bool enabled)
    {
        if (!IsValid() || !m_nview.IsOwner())
            return;

        bool old = IsEnabled();
        m_nview.GetZDO().Set(ZdoKeyEnabled, enabled);

        if (!enabled)
        {
            m_localPlayerInside = false;
            m_lastEnteredResolvedName = string.Empty;
            HideMarker();
            StopConnectionEffects();
        }

        UpdateVisualState();
        InvalidateAllConnectionCaches();

        if (old != enabled)
        {
            if (enabled)
                m_enableEffect.Create(transform.position, transform.rotation);
            else
                m_disableEffect.Create(transform.position, transform.rotation);
        }
    }

    /// <summary>
    /// Switches between the enabled and disabled visual objects and re-applies marker visibility to
    /// match.
    /// </summary>
    private void UpdateVisualState()
    {
        bool enabled = IsEnabled();
        if (m_enabledVisual  != null) m_enabledVisual.SetActive(enabled);
        if (m_disabledVisual != null) m_disabledVisual.SetActive(!enabled);
        ApplyAreaMarkerVisibleState();
    }

    // ------------------------------------------------------------------ //
    //  Range adjust  (+ / -)
    // ------------------------------------------------------------------ //

    private void HandleRangeInput()
    {
        // Keys are accepted only within 0.25 seconds of the last hover text, which in effect means
        // only while the mark is under the cursor.
        if (Time.time - m_lastHoverTime > 0.25f)
            return;
        if (m_requireWardAccess && !PrivateArea.CheckAccess(transform.position, 0f, false, false))
            return;

        if (Input.GetKeyDown(KeyCode.Equals)        || Input.GetKeyDown(KeyCode.KeypadPlus))
            ChangeRadius(+RadiusStep);

        if (Input.GetKeyDown(KeyCode.Minus)         || Input.GetKeyDown(KeyCode.KeypadMinus))
            ChangeRadius(-RadiusStep);
    }

    /// <summary>
    /// Steps from the current radius and clamps: 15 + 1 sends 16, while 50 + 1 clamps to 50, equals
    /// the current value, and sends nothing and shows no message.
    /// </summary>
    private void ChangeRadius(float delta)
    {
        if (!IsValid()) return;
        if (!m_nview.HasOwner()) m_nview.ClaimOwnership();

        float current = GetRadius();
        float newRadius = Mathf.Clamp(current + delta, MinRadius, MaxRadius);
        if (Mathf.Approximately(current, newRadius)) return;

        m_nview.InvokeRPC(RpcSetRadius, newRadius);

        ShowCenterMessage("$tag_hearthmark_msg_range_bal " + Mathf.RoundToInt(newRadius) + "m");
    }

    // ------------------------------------------------------------------ //
    //  Text input
    // ------------------------------------------------------------------ //

    private void RequestNameInput()
    {
        // The mode records which dialog is open, so the GetText and SetText callbacks know which
        // field they belong to.
        if (TextInput.instance == null) return;
        m_editMode = EditMode.Name;
        TextInput.instance.RequestText(this, "$tag_hearthmark_input_name_title_bal", m_nameCharacterLimit);
    }

    private void RequestRadiusInput()
    {
        if (TextInput.instance == null) return;
        m_editMode = EditMode.Radius;
        TextInput.instance.RequestText(this, "$tag_hearthmark_input_radius_title_bal", m_radiusCharacterLimit);
    }

    private void RequestMessageCooldownInput()
    {
        if (TextInput.instance == null) return;
        m_editMode = EditMode.MessageCooldown;
        TextInput.instance.RequestText(this, "$tag_hearthmark_input_cooldown_title_bal", m_cooldownCharacterLimit);
    }

    /// <summary>
    /// Prefills the dialog with this mark's own stored name (not the network-resolved one), the
    /// radius in invariant format, or the cooldown rounded to minutes.
    /// </summary>
    public string GetText()
    {
        if (!IsValid()) return string.Empty;

        if (m_editMode == EditMode.Name)    return GetZoneNameRaw();
        if (m_editMode == EditMode.Radius)  return GetRadius().ToString(CultureInfo.InvariantCulture);
        if (m_editMode == EditMode.MessageCooldown) return Mathf.RoundToInt(GetMessageCooldownMinutes()).ToString(CultureInfo.InvariantCulture);
        return string.Empty;
    }

    /// <summary>
    /// The mode is reset after every submit, so a stray callback without a new request does
    /// nothing.
    /// </summary>
    public void SetText(string text)
    {
        if (!IsValid()) return;
        if (m_editMode == EditMode.Name)   SetNameFromInput(text);
        else if (m_editMode == EditMode.Radius) SetRadiusFromInput(text);
        else if (m_editMode == EditMode.MessageCooldown) SetMessageCooldownFromInput(text);
        m_editMode = EditMode.None;
    }

    /// <summary>
    /// An empty or whitespace name is rejected with a message. A longer name is cut to the limit,
    /// and the write goes through BrivovelHearthMarkNetworkSync.SetNetworkName instead of a direct
    /// RPC here.
    /// </summary>
    private void SetNameFromInput(string text)
    {
        string name = (text ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(name))
        {
            ShowCenterMessage("$tag_hearthmark_msg_name_empty_bal");
            return;
        }
        if (name.Length > m_nameCharacterLimit)
            name = name.Substring(0, m_nameCharacterLimit);

        BrivovelHearthMarkNetworkSync.SetNetworkName(this, name);
        ShowCenterMessage("$tag_hearthmark_msg_name_set_bal: " + name);
    }

    private void SetRadiusFromInput(string text)
    {
        string clean = (text ?? string.Empty).Trim();
        // Parsing uses invariant culture, so "2.5" is accepted and a comma decimal such as "2,5"
        // is rejected.
        if (!float.TryParse(clean, NumberStyles.Float, CultureInfo.InvariantCulture, out float radius))
        {
            ShowCenterMessage("$tag_hearthmark_msg_radius_not_number_bal");
            return;
        }
        // Out-of-range input is rejected here instead of clamped, unlike the +/- path.
        if (radius < MinRadius || radius > MaxRadius)
        {
            ShowCenterMessage("$tag_hearthmark_msg_radius_invalid_bal");
            return;
        }

        m_nview.InvokeRPC(RpcSetRadius, radius);
        ShowCenterMessage("$tag_hearthmark_msg_radius_set_bal: " + Mathf.RoundToInt(radius) + "m");
    }

    private void SetMessageCooldownFromInput(string text)
    {
        string clean = (text ?? string.Empty).Trim();
        if (!float.TryParse(clean, NumberStyles.Float, CultureInfo.InvariantCulture, out float minutes))
        {
            ShowCenterMessage("$tag_hearthmark_msg_cooldown_not_number_bal");
            return;
        }
        // Accepts 1..1440 minutes; for example "30" becomes 1800 seconds before it is handed to
        // BrivovelHearthMarkNetworkSync.
        if (minutes < MinMessageCooldownMinutes || minutes > MaxMessageCooldownMinutes)
        {
            ShowCenterMessage("$tag_hearthmark_msg_cooldown_invalid_bal");
            return;
        }

        float seconds = minutes * 60f;
        BrivovelHearthMarkNetworkSync.SetNetworkMessageCooldown(this, seconds);
        ShowCenterMessage("$tag_hearthmark_msg_cooldown_set_bal: " + Mathf.RoundToInt(minutes) + "m");
    }

    /// <summary>
    /// Owner only. A stamp lower than the stored one is dropped, and an equal stamp is accepted, so
    /// the later arrival wins a tie. The name is re-trimmed and truncated on the owner. Only this
    /// mark's cache is cleared, since a name does not change which marks link.
    /// </summary>
    private void RPC_SetName(long sender, string name, long stamp)
    {
        if (!IsValid() || !m_nview.IsOwner()) return;
        long oldStamp = m_nview.GetZDO().GetLong(ZdoKeyNameStamp, 0L);
        if (stamp < oldStamp) return;

        string clean = (name ?? string.Empty).Trim();
        if (clean.Length > m_nameCharacterLimit)
            clean = clean.Substring(0, m_nameCharacterLimit);

        m_nview.GetZDO().Set(ZdoKeyName, clean);
        m_nview.GetZDO().Set(ZdoKeyNameStamp, stamp);
        InvalidateConnectionCache();
    }

    /// <summary>
    /// Carries no stamp, so the last radius to arrive wins. The field is updated too, so fallbacks
    /// agree with the ZDO. All caches are cleared because the radius decides which marks link.
    /// </summary>
    private void RPC_SetRadius(long sender, float radius)
    {
        if (!IsValid() || !m_nview.IsOwner()) return;
        float clamped = Mathf.Clamp(radius, MinRadius, MaxRadius);
        m_nview.GetZDO().Set(ZdoKeyRadius, clamped);
        m_radius = clamped;
        ApplyRadiusVisuals(clamped);
        InvalidateAllConnectionCaches();
    }

    /// <summary>
    /// Uses the same stamp rule as the name. It also resets this mark's last-banner time on the
    /// owner, so the new cooldown starts counting from the next entry.
    /// </summary>
    private void RPC_SetMessageCooldown(long sender, float seconds, long stamp)
    {
        if (!IsValid() || !m_nview.IsOwner()) return;
        long oldStamp = m_nview.GetZDO().GetLong(ZdoKeyMessageCooldownStamp, 0L);
        if (stamp < oldStamp) return;

        float clamped = Mathf.Clamp(seconds, 60f, 86400f);
        m_nview.GetZDO().Set(ZdoKeyMessageCooldownSeconds, clamped);
        m_nview.GetZDO().Set(ZdoKeyMessageCooldownStamp, stamp);
        m_lastLocalZoneMessageTime = float.NegativeInfinity;
        InvalidateConnectionCache();
    }

    // ------------------------------------------------------------------ //
    //  Accessors
    // ------------------------------------------------------------------ //

    public bool IsValid()
        => m_nview != null && m_nview.IsValid() && m_nview.GetZDO() != null;

    /// <summary>
    /// Uses the inspector radius when the ZDO or key is missing; both paths clamp to 1..50.
    /// </summary>
    public float GetRadius()
    {
        if (!IsValid()) return Mathf.Clamp(m_radius, MinRadius, MaxRadius);
        return Mathf.Clamp(m_nview.GetZDO().GetFloat(ZdoKeyRadius, m_radius), MinRadius, MaxRadius);
    }

    public string GetZoneNameRaw()
    {
        if (!IsValid()) return string.Empty;
        return m_nview.GetZDO().GetString(ZdoKeyName, string.Empty);
    }

    /// <summary>
    /// Order of preference: network-resolved zone name, then the localized piece name, then the
    /// localized m_name.
    /// </summary>
    public string GetDisplayName()
    {
        string n = GetResolvedNetworkName();
        if (!string.IsNullOrWhiteSpace(n)) return n;
        if (m_piece != null && !string.IsNullOrEmpty(m_piece.m_name)) return Localize(m_piece.m_name);
        return Localize(m_name);
    }

    /// <summary>
    /// Starts from this mark's own name and stamp and returns it unchanged when disabled. Across
    /// enabled network members with non-blank names, a higher stamp wins, and a blank starting name
    /// is replaced by the first name found. Example: own "Farm" at stamp 5 and a linked "Dock" at
    /// stamp 9 gives "Dock".
    /// </summary>
    private string GetResolvedNetworkName()
    {
        string bestName  = GetZoneNameRaw();
        long   bestStamp = IsValid() ? m_nview.GetZDO().GetLong(ZdoKeyNameStamp, 0L) : 0L;
        if (!IsEnabled()) return bestName;

        List<BrivovelHearthMark> areas = GetConnectedAreas();
        for (int i = 0; i < areas.Count; i++)
        {
            BrivovelHearthMark mark = areas[i];
            if (mark == null || !mark.IsValid() || !mark.IsEnabled()) continue;
            string name = mark.GetZoneNameRaw();
            if (string.IsNullOrWhiteSpace(name)) continue;
            long stamp = mark.m_nview.GetZDO().GetLong(ZdoKeyNameStamp, 0L);
            if (string.IsNullOrWhiteSpace(bestName) || stamp > bestStamp)
            {
                bestName  = name;
                bestStamp = stamp;
            }
        }
        return bestName;
    }

    /// <summary>
    /// Same newest-stamp rule as the name but with no blank check. Ties keep this mark's own value,
    /// so when every stamp is 0 the local cooldown is used.
    /// </summary>
    private float GetResolvedNetworkMessageCooldownSeconds()
    {
        float bestCooldown = GetMessageCooldownSeconds();
        long  bestStamp    = IsValid() ? m_nview.GetZDO().GetLong(ZdoKeyMessageCooldownStamp, 0L) : 0L;
        if (!IsEnabled()) return bestCooldown;

        List<BrivovelHearthMark> areas = GetConnectedAreas();
        for (int i = 0; i < areas.Count; i++)
        {
            BrivovelHearthMark mark = areas[i];
            if (mark == null || !mark.IsValid() || !mark.IsEnabled()) continue;
            long stamp = mark.m_nview.GetZDO().GetLong(ZdoKeyMessageCooldownStamp, 0L);
            if (stamp > bestStamp)
            {
                bestStamp    = stamp;
                bestCooldown = mark.GetMessageCooldownSeconds();
            }
        }
        return bestCooldown;
    }

    // ------------------------------------------------------------------ //
    //  Connections
    // ------------------------------------------------------------------ //

    public List<BrivovelHearthMark> GetConnectedAreas(bool forceUpdate = false)
    {
        // Rebuilds when forced or older than the interval; otherwise returns the cached list,
        // which is empty right after an invalidation until the interval passes.
        if (forceUpdate || Time.time - m_connectionUpdateTime > m_updateConnectionsInterval)
        {
            GetAllConnectedAreas(m_connectedAreas);
            m_connectionUpdateTime = Time.time;
        }
        return m_connectedAreas;
    }

    /// <summary>
    /// Breadth-first search over s_all from this mark. Marks join when they link to any mark
    /// already reached, so A–B–C chains join even if A and C are far apart. A disabled mark returns
    /// only itself.
    /// </summary>
    private void GetAllConnectedAreas(List<BrivovelHearthMark> areas)
    {
        areas.Clear();

        if (!IsEnabled())
        {
            areas.Add(this);
            return;
        }

        Queue<BrivovelHearthMark> queue = new Queue<BrivovelHearthMark>();
        // Flags are cleared on all instances first, because the flag is per-instance and shared
        // between searches.
        for (int i = 0; i < s_all.Count; i++)
        {
            if (s_all[i] != null)
                s_all[i].m_tempChecked = false;
        }

        m_tempChecked = true;
        queue.Enqueue(this);
        areas.Add(this);

        while (queue.Count > 0)
        {
            BrivovelHearthMark area = queue.Dequeue();
            for (int i = 0; i < s_all.Count; i++)
            {
                BrivovelHearthMark other = s_all[i];
                // Invalid and already visited marks are skipped before the distance test.
                if (!IsValidMark(other) || other.m_tempChecked)
                    continue;
                if (!AreAreasConnected(area, other))
                    continue;

                other.m_tempChecked = true;
                areas.Add(other);
                queue.Enqueue(other);
            }
        }
    }

    /// <summary>
    /// Two distinct enabled marks link when their horizontal distance is within either radius;
    /// height is ignored. Example: radii 10 and 20 at 15 meters apart link through the larger
    /// circle.
    /// </summary>
    private static bool AreAreasConnected(BrivovelHearthMark a, BrivovelHearthMark b)
    {
        if (a == null || b == null || ReferenceEquals(a, b))           return false;
        if (!a.IsEnabled() || !b.IsEnabled())                         return false;
        float dist = Utils.DistanceXZ(a.transform.position, b.transform.position);
        return dist <= a.GetRadius() || dist <= b.GetRadius();
    }

    private static bool IsValidMark(BrivovelHearthMark mark)
        => mark != null && mark.IsValid();

    /// <summary>
    /// Clears every instance's cache, used whenever a change may alter links for marks other than
    /// the one changed.
    /// </summary>
    public static void InvalidateAllConnectionCaches()
    {
        for (int i = 0; i < s_all.Count; i++)
            if (s_all[i] != null) s_all[i].InvalidateConnectionCache();
    }

    /// <summary>
    /// The old timestamp forces the next GetConnectedAreas call to rebuild.
    /// </summary>
    private void InvalidateConnectionCache()
    {
        m_connectedAreas.Clear();
        m_connectionUpdateTime = -1000f;
    }

    // ------------------------------------------------------------------ //
    //  Visuals
    // ------------------------------------------------------------------ //

    private void ShowAreaMarker()
    {
        // Called every frame during hover. When the marker is not persistent, it is shown and
        // HideMarker is rescheduled 0.5 seconds out, so it stays up while hovered and disappears
        // half a second after the cursor leaves.
        if (!IsEnabled()) return;
        EnsureAreaMarker();
        if (m_areaMarker == null) return;

        m_areaMarker.m_radius = GetRadius();

        if (IsAreaMarkerVisiblePersistent())
        {
            m_areaMarker.gameObject.SetActive(true);
        }
        else
        {
            m_areaMarker.gameObject.SetActive(true);
            CancelInvoke("HideMarker");
            Invoke("HideMarker", 0.5f);
        }
    }

    /// <summary>
    /// Invoked by name through Invoke, so the method name must match the strings used there. The
    /// marker is left on when the persistent flag is set.
    /// </summary>
    private void HideMarker()
    {
        if (IsAreaMarkerVisiblePersistent()) return;
        if (m_areaMarker != null)
            m_areaMarker.gameObject.SetActive(false);
    }

    /// <summary>
    /// Lights beams on this mark and on every other enabled network member. Each one draws only to
    /// its own direct neighbors, so the whole chain shows.
    /// </summary>
    private void PokeConnectionEffects()
    {
        if (!IsEnabled()) return;

        List<BrivovelHearthMark> areas = GetConnectedAreas();
        StartConnectionEffects();
        for (int i = 0; i < areas.Count; i++)
        {
            BrivovelHearthMark other = areas[i];
            if (other != null && !ReferenceEquals(other, this) && other.IsEnabled())
                other.StartConnectionEffects();
        }
    }

    /// <summary>
    /// Collects only directly linked neighbors, not the whole network. Beam objects are recreated
    /// only when the neighbor count changes and are otherwise just repositioned, which assumes the
    /// neighbor order in s_all stays the same between calls.
    /// </summary>
    private void StartConnectionEffects()
    {
        if (!IsEnabled()) return;
        if (m_connectEffect == null) return;

        List<BrivovelHearthMark> areas = new List<BrivovelHearthMark>();
        for (int i = 0; i < s_all.Count; i++)
        {
            BrivovelHearthMark other = s_all[i];
            if (IsValidMark(other) && !ReferenceEquals(other, this) && other.IsEnabled() &&
                AreAreasConnected(this, other))
                areas.Add(other);
        }

        Vector3 localBeamSource = transform.position + Vector3.up * ConnectionBeamHeight;

        if (m_connectionInstances.Count != areas.Count)
        {
            StopConnectionEffects();
            for (int i = 0; i < areas.Count; i++)
            {
                GameObject fx = UnityEngine.Object.Instantiate(m_connectEffect, localBeamSource, Quaternion.identity, transform);
                m_connectionInstances.Add(fx);
            }
        }

        for (int i = 0; i < areas.Count; i++)
        {
            Vector3 targetPoint = areas[i].transform.position + Vector3.up * ConnectionBeamHeight;
            Vector3 direction   = targetPoint - localBeamSource;
            // Marks at nearly the same point are skipped, because LookRotation needs a non-zero
            // direction; that beam keeps its previous pose.
            if (direction.sqrMagnitude <= 0.001f) continue;

            GameObject conn = m_connectionInstances[i];
            if (conn == null) continue;

            conn.transform.position   = localBeamSource;
            conn.transform.rotation   = Quaternion.LookRotation(direction.normalized);
            // Each beam is stretched along its local z by the gap, so marks 12 meters apart get a
            // z scale of 12.
            conn.transform.localScale = new Vector3(1f, 1f, direction.magnitude);
        }

        if (m_inRangeEffect != null) m_inRangeEffect.SetActive(true);

        // Beams turn off 0.3 seconds after the last poke; continued hovering keeps pushing that
        // back.
        CancelInvoke("StopConnectionEffects");
        Invoke("StopConnectionEffects", 0.3f);
    }

    private void StopConnectionEffects()
    {
        // Destroys all beam objects and hides the in-range effect.
        for (int i = 0; i < m_connectionInstances.Count; i++)
            if (m_connectionInstances[i] != null)
                UnityEngine.Object.Destroy(m_connectionInstances[i]);
        m_connectionInstances.Clear();
        if (m_inRangeEffect != null) m_inRangeEffect.SetActive(false);
    }

    private void EnsureAreaMarker()
    {
        // Lookup order: the assigned field, then a child named "AreaMarker", then any
        // CircleProjector in children, including inactive ones.
        if (m_areaMarker != null) return;

        Transform child = transform.Find("AreaMarker");
        if (child != null)
            m_areaMarker = child.GetComponent<CircleProjector>();
        if (m_areaMarker == null)
            m_areaMarker = GetComponentInChildren<CircleProjector>(true);
    }

    private void EnsureTrigger()
    {
        // An existing capsule in children is reused. If none is found and creation is allowed, a
        // 20-unit-tall capsule is added. Whichever is used is forced to be a trigger sized to the
        // radius.
        if (m_triggerCollider == null)
            m_triggerCollider = GetComponentInChildren<CapsuleCollider>(true);

        if (m_triggerCollider == null && m_createTriggerIfMissing)
        {
            m_triggerCollider = gameObject.AddComponent<CapsuleCollider>();
            m_triggerCollider.height = 20f;
        }

        if (m_triggerCollider != null)
        {
            m_triggerCollider.isTrigger = true;
            m_triggerCollider.radius = GetRadius();
        }
    }

    private void ApplyRadiusVisuals(float radius)
    {
        // Keeps the trigger radius and the projector radius equal to the zone radius.
        if (m_triggerCollider != null) m_triggerCollider.radius = radius;
        EnsureAreaMarker();
        if (m_areaMarker != null) m_areaMarker.m_radius = radius;
    }

    // ------------------------------------------------------------------ //
    //  Presence detection and network messages
    // ------------------------------------------------------------------ //

    private void UpdateLocalPlayerPresence()
    {
        // Non-owners never run RPC_SetEnabled, so they learn of enable changes here, by noticing
        // the enabled visual disagreeing with the ZDO flag.
        if (m_enabledVisual != null && m_enabledVisual.activeSelf != IsEnabled())
            UpdateVisualState();

        // A disabled mark clears presence, so re-enabling while standing inside counts as a new
        // entry.
        if (!IsEnabled())
        {
            m_localPlayerInside = false;
            m_lastEnteredResolvedName = string.Empty;
            return;
        }

        Player player = Player.m_localPlayer;
        if (player == null || m_triggerCollider == null)
            return;

        // Re-applies the radius each check, so a radius written by the owner reaches this client's
        // trigger too.
        ApplyRadiusVisuals(GetRadius());
        bool insideNow = IsPlayerInsideZone(player);
        // Only transitions act: entering shows the banner, leaving clears the captured name, and
        // staying put does nothing.
        if (insideNow == m_localPlayerInside)
            return;

        m_localPlayerInside = insideNow;
        if (insideNow)
        {
            m_lastEnteredResolvedName = GetResolvedNetworkName();
            TryShowEnterMessage();
        }
        else
        {
            m_lastEnteredResolvedName = string.Empty;
        }
    }

    /// <summary>
    /// Probes the feet and points 0.9 and 1.6 meters above them; any probe inside the capsule
    /// counts as inside.
    /// </summary>
    private bool IsPlayerInsideZone(Player player)
    {
        if (player == null || m_triggerCollider == null || !m_triggerCollider.enabled)
            return false;

        Vector3 feet       = player.transform.position;
        Vector3 mid        = feet + Vector3.up * 0.9f;
        Vector3 headProbe  = feet + Vector3.up * 1.6f;

        return IsPointInsideTrigger(feet) || IsPointInsideTrigger(mid) || IsPointInsideTrigger(headProbe);
    }

    private bool IsPointInsideTrigger(Vector3 point)
    {
        if (m_triggerCollider == null) return false;
        Vector3 closest = m_triggerCollider.ClosestPoint(point);
        // ClosestPoint returns the point itself when it lies inside the collider, so a squared gap
        // of 0.0001 (0.01 meters) or less means inside.
        return (closest - point).sqrMagnitude <= 0.0001f;
    }

    /// <summary>
    /// Three gates in order: this mark's network cooldown, the global gap between banners, and a
    /// repeat of the same text shown by any mark within the cooldown. Example: with a 600-second
    /// cooldown, re-entering any mark sharing a name shown 5 minutes ago stays silent.
    /// </summary>
    private void TryShowEnterMessage()
    {
        string sharedName = GetResolvedNetworkName();
        if (string.IsNullOrWhiteSpace(sharedName)) return;

        float now              = Time.time;
        float localCooldown    = GetResolvedNetworkMessageCooldownSeconds();

        if (now - m_lastLocalZoneMessageTime < localCooldown) return;
        if (now - s_lastGlobalMessageTime    < m_globalMessageCooldown) return;
        if (s_lastGlobalMessageText == sharedName && now - s_lastGlobalMessageTime < localCooldown) return;

        // The timestamps are updated before the banner shows, so the next check already sees this
        // one.
        m_lastLocalZoneMessageTime = now;
        s_lastGlobalMessageTime    = now;
        s_lastGlobalMessageText    = sharedName;

        // Prefers the biome-style banner with optional stinger and falls back to a center message
        // when the hud is absent.
        if (MessageHud.instance != null)
            MessageHud.instance.ShowBiomeFoundMsg(Localize(sharedName), m_playStinger);
        else
            ShowCenterMessage(sharedName);
    }

    private void ShowCenterMessage(string text)
    {
        if (Player.m_localPlayer != null)
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, Localize(text), 0, null);
    }

    /// <summary>
    /// Returns empty for null or empty text and the raw text when no Localization instance exists.
    /// </summary>
    private string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    private static bool IsAltHeld()
        => Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);

    private static bool IsCtrlHeld()
        => Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);

    /// <summary>
    /// Which text field the open dialog edits; None makes GetText return empty and SetText ignore
    /// input.
    /// </summary>
    private enum EditMode { None, Name, Radius, MessageCooldown }
}
