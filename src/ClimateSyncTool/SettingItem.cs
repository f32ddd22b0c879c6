using System;
using System.Collections.Generic;

namespace ClimateSyncTool;

/// <summary>
/// ToString returns Label, so list controls that show items directly display the label, not the
/// value.
/// </summary>
public sealed class EnumOption
{
    public int Value { get; }
    public string Label { get; }

    public EnumOption(int value, string label)
    {
        Value = value;
        Label = label;
    }

    public override string ToString() => Label;
}

public sealed class SettingItem
{
    // INI key (what you store in the .ini file under CONFIG/ZONE sections)
    public string Key { get; init; } = "";

    // Friendly name (human readable)
    public string Name { get; init; } = "";

    // Longer description shown in UI (controller manual)
    public string? Description { get; init; }

    // Extra hover-only info shown in tooltip (param id/width/command)
    public string? Tooltip { get; init; }

    // Value cannot be edited
    public bool IsReadOnly { get; init; } = false;

    // Whether command info is included
    public bool IncludeCommandInfo { get; init; }

    // Zone-based param (address formula)
    public bool IsZoneParam { get; init; } = false;

    // Base param id for 1 param, or offset within zone for zone params
    public int ParamId { get; init; } = 0;

    // Multiple param ids for controllers that have separate registers per value
    // Example: day + night setpoints are separate registers
    public IReadOnlyList<int>? ParamIds { get; init; } = null;

    // 8-bit vs 16-bit
    public ParamWidth Width { get; init; }

    // UI widget kind
    public UiKind Ui { get; init; }

    // For combo/dropdown
    public IReadOnlyList<EnumOption>? Options { get; init; }

    // Optional: control how wide the combobox dropdown list is, in "characters" (not pixels).
    public int? DropdownWidthChars { get; init; }

    // For numeric ranges (the editor's minimum, maximum and increment)
    public decimal? Min { get; init; }
    public decimal? Max { get; init; }
    public decimal? Step { get; init; }

    // Textual units shown in the Settings grid (keep as string to allow "%", "°C", etc.)
    public string? Units { get; init; }

    // ================================
    // Unit conversion (display/edit)
    // ================================
    // Controller stores values in RAW units (0.1 C, 0.1 %, etc).
    // UI displays friendly values (°C, %, Hz). If RawToUi/UiToRaw are set, the UI applies these conversions.
    public Func<int, decimal>? RawToUi { get; init; }

    // Converts a UI value (e.g. 21.5 C) back to RAW units (e.g. 215).
    public Func<decimal, int>? UiToRaw { get; init; }

    // Optional UI-range validation: returns (ok, message).
    public Func<decimal, (bool ok, string message)>? ValidateUi { get; init; }

    /// <summary>
    /// A non-zone item ignores zone, so zone is range-checked only for zone params.
    /// </summary>
    public int ComputeAddress(int zone)
    {
        if (!IsZoneParam)
        {
            // When ParamIds is set, only its first entry is addressed here and ParamId is ignored.
            if (ParamIds is { Count: > 0 }) return ParamIds[0];
            return ParamId;
        }

        // Zones outside 1..8 throw rather than produce an address in another block.
        if (zone < 1 || zone > 8) throw new ArgumentOutOfRangeException(nameof(zone), "Zone must be 1..8");
        // Each zone owns a block of 100 addresses, e.g. zone 3 with offset 18 gives 318. ParamIds
        // is never used for zone params.
        return zone * 100 + ParamId;
    }
}

public sealed class SettingGroup
{
    public string Header { get; init; } = "";
    public IReadOnlyList<SettingItem> Items { get; init; } = Array.Empty<SettingItem>();

    // Group note (shown as a label under the section header)
    public string? Note { get; init; }

    // Optional full tooltip override.
    public string? Tooltip { get; init; }
}
