/*
 * Maps mode and fan-speed labels to integer codes in two static tables, whose lookups are
 * case-sensitive through the default string comparer.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace ClimateSyncTool;

public static class CommandMaps
{
    public static readonly Dictionary<string, int> ModeValues = new()
    {
        { "Cool", 0 },
        { "Heat", 1 },
        { "Auto", 2 },
        { "Dry", 3 },
        { "HAUX (Radiant)", 4 },
        { "Fan", 5 },
        { "HH (Combined)", 6 }
    };

    /// <summary>
    /// "Auto" gives 3 here but 2 in ModeValues, so look a label up in the table for the setting it
    /// belongs to.
    /// </summary>
    public static readonly Dictionary<string, int> FanValues = new()
    {
        { "Low", 0 },
        { "Medium", 1 },
        { "High", 2 },
        { "Auto", 3 },
        { "Top", 4 },
        { "Very Low", 5 }
    };
}
