/*
 * Read-only records for a grouped, searchable list: entries hold display strings and a known flag,
 * and groups pair a title with entries.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace DiscoverySync.UI;

internal sealed class SharedListEntry
{
    public SharedListEntry(string name, string detail, bool known, string note = "")
    {
        Name = name;
        Detail = detail;
        Known = known;
        Note = note;
        // Lowercased once when built. For example, Troll and Forest with no note give "troll
        // forest " with a trailing space.
        SearchText = (name + " " + detail + " " + note).ToLowerInvariant();
    }

    public string Name { get; }
    public string Detail { get; }
    public bool Known { get; }
    public string Note { get; }

    public string SearchText { get; }
}

internal sealed class SharedListGroup
{
    public SharedListGroup(string title, List<SharedListEntry> entries)
    {
        Title = title;
        // The caller's list is stored as is, not copied.
        Entries = entries;
    }

    public string Title { get; }
    public List<SharedListEntry> Entries { get; }
}
