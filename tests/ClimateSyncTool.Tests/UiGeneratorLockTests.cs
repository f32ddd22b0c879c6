/*
 * Checks that after UiGenerator's bulk read, the common tab's IP fields follow network-mode
 * register 70: locked for 0, editable for 1.
 */
namespace ClimateSyncTool.Tests;

public class UiGeneratorLockTests
{
    // A device that lists every register of the catalog with the given overrides.
    private static ClimateSyncClient ListingClient(Dictionary<int, int> overrides)
    {
        // Every zone address of zones 1 to 8 and every common address, each listed once, all 0
        // unless overridden.
        var values = Enumerable.Range(1, 8).SelectMany(SettingsCatalog.GetAllZoneAddresses)
            .Concat(SettingsCatalog.GetAllCommonAddresses())
            .Distinct()
            .ToDictionary(address => address, _ => 0);
        foreach (var pair in overrides)
            values[pair.Key] = pair.Value;

        // The script answers L with one address=value line per register and then OK, and any other
        // command with ERR, so only the bulk read gets values.
        return new ClimateSyncClient(new ScriptedSession(cmd => cmd == "L"
            ? values.Select(pair => $"{pair.Key}={pair.Value}").Append("OK")
            : new[] { "ERR" }));
    }

    [Theory]
    [InlineData(0, false)]
    [InlineData(1, true)]
    public void NetworkModeLocksTheIpFieldsAfterTheBulkRead(int networkMode, bool ipEditable) => UiThread.Run(async () =>
    {
        var client = ListingClient(new Dictionary<int, int> { [70] = networkMode });
        using var tabs = new TabControl();
        var ui = new UiGenerator(tabs, () => client, _ => { });
        var common = ui.BuildCommonTab();
        tabs.TabPages.Add(common);

        await ui.LoadAllTabsAsync();

        var ipEditors = UiThread.All(common).OfType<TextBox>().Where(box => box.MaxLength == 15).ToList();
        // Three IP fields, found by their 15-character limit.
        Assert.Equal(3, ipEditors.Count);
        Assert.All(ipEditors, box => Assert.Equal(ipEditable, box.Enabled));
    });
}
