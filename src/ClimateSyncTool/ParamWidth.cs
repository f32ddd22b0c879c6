/*
 * Two widths, numbered 0 and 1; Single, being 0, is what an unset ParamWidth holds.
 */
namespace ClimateSyncTool;

public enum ParamWidth
{
    Single = 0,
    Double = 1,
}
