/*
 * Stores three user-scoped data logging settings through ApplicationSettingsBase, each keyed by
 * its property name, with defaults of an empty folder, a 60-second interval and logging turned
 * off.
 */
using System.Configuration;

namespace ClimateSyncTool.Properties;

/// <summary>
/// The user settings of the data logging box on the Control tab.
/// </summary>
internal sealed class Settings : ApplicationSettingsBase
{
    /// <summary>
    /// Synchronized wraps the one shared instance, so reads and writes from several threads are
    /// serialized.
    /// </summary>
    public static Settings Default { get; } = (Settings)Synchronized(new Settings());

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string LogFolder
    {
        get => (string)this[nameof(LogFolder)];
        set => this[nameof(LogFolder)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("60")]
    public int LoggingIntervalSeconds
    {
        get => (int)this[nameof(LoggingIntervalSeconds)];
        set => this[nameof(LoggingIntervalSeconds)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool LoggingEnabled
    {
        get => (bool)this[nameof(LoggingEnabled)];
        set => this[nameof(LoggingEnabled)] = value;
    }
}
