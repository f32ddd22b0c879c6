/*
 * Two launch modes, numbered 0 and 1; Normal, being 0, is the default value.
 */
namespace ClimateSyncTool;

public enum PlaybackLaunchMode
{
    Normal = 0,
    ImportRecording = 1,
}
