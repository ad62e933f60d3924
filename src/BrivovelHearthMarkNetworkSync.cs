/*
 * Applies one name or one message cooldown to a BrivovelHearthMark, and to every mark that
 * GetConnectedAreas(true) returns when the source reports IsEnabled. Each call takes one Unix
 * millisecond stamp that all its targets share. It calls ClaimOwnershipIfNeeded on each valid
 * target before that target's setter, and calls InvalidateAllConnectionCaches once at the end.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class BrivovelHearthMarkNetworkSync
{
    private static long NewStamp()
    {
        return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    public static void SetNetworkName(BrivovelHearthMark source, string name)
    {
        if (source == null || !source.IsValid()) return;

        long stamp = NewStamp();
        List<BrivovelHearthMark> targets;

        // A mark that is not enabled is updated alone; otherwise the loop walks a copy of the list
        // that GetConnectedAreas returns.
        if (!source.IsEnabled())
        {
            targets = new List<BrivovelHearthMark>();
            targets.Add(source);
        }
        else
        {
            targets = new List<BrivovelHearthMark>(source.GetConnectedAreas(true));
        }

        for (int i = 0; i < targets.Count; i++)
        {
            BrivovelHearthMark mark = targets[i];
            if (mark == null || !mark.IsValid()) continue;

            mark.ClaimOwnershipIfNeeded();
            mark.InvokeSetName(name, stamp);
        }

        BrivovelHearthMark.InvalidateAllConnectionCaches();
    }

    public static void SetNetworkMessageCooldown(BrivovelHearthMark source, float seconds)
    {
        if (source == null || !source.IsValid()) return;

        long stamp = NewStamp();
        // Clamped once before the loop so every target gets the same value, e.g. 30 becomes 60 and
        // 100000 becomes 86400.
        float clamped = Mathf.Clamp(seconds, 60f, 86400f);
        List<BrivovelHearthMark> targets;

        if (!source.IsEnabled())
        {
            targets = new List<BrivovelHearthMark>();
            targets.Add(source);
        }
        else
        {
            targets = new List<BrivovelHearthMark>(source.GetConnectedAreas(true));
        }

        for (int i = 0; i < targets.Count; i++)
        {
            BrivovelHearthMark mark = targets[i];
            if (mark == null || !mark.IsValid()) continue;

            mark.ClaimOwnershipIfNeeded();
            mark.InvokeSetMessageCooldown(clamped, stamp);
        }

        BrivovelHearthMark.InvalidateAllConnectionCaches();
    }
}
