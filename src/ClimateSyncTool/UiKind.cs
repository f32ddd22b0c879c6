/*
 * Four UI kinds numbered 0 to 3; EnumDropdown, being 0, is what an unset UiKind holds.
 */
namespace ClimateSyncTool;

public enum UiKind
{
    EnumDropdown = 0,
    IntNumber = 1,
    DecimalNumber = 2,
    IpAddress = 3,
}
