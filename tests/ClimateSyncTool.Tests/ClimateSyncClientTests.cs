/*
 * Tests ClimateSyncClient against a ScriptedSession built from a function that maps each sent
 * command to the lines it answers with. The tests cover how replies are parsed: echo lines, ERR
 * answers, the two accepted write confirmations, bulk listings that end at OK or at the token, and
 * line caps. They also check that a send that throws leaves no line listener registered, and that
 * a read with no answer ends only through its cancellation token.
 */
namespace ClimateSyncTool.Tests;

public class ClimateSyncClientTests
{
    private static ClimateSyncClient ClientAnswering(Func<string, IEnumerable<string>> reply) =>
        new(new ScriptedSession(reply));

    [Fact]
    public async Task ReadTakesTheLastNumberOfTheValueLineAndSkipsTheEcho()
    {
        // The first reply line echoes the command, so the value has to come from the second line,
        // where 27 also appears and only the trailing 3 is the value.
        var client = ClientAnswering(cmd => new[] { cmd, "Param 27 value: 3" });

        Assert.Equal(3, await client.ReadSingleAsync(27));
    }

    [Fact]
    public async Task ErrReplyFailsReadsAndWrites()
    {
        var client = ClientAnswering(_ => new[] { "ERR unknown address" });

        await Assert.ThrowsAsync<InvalidOperationException>(() => client.ReadSingleAsync(9999));
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.WriteSingleAsync(9999, 1));
    }

    [Fact]
    public async Task WriteIsAcceptedOnOkOrOnAnEchoOfAddressAndValue()
    {
        // WS commands get a plain OK, while every other command gets "57=1046", an echo of the
        // address and value, and both must count as success.
        var client = ClientAnswering(cmd => cmd.StartsWith("WS") ? new[] { "OK" } : new[] { "57=1046" });

        await client.WriteSingleAsync(12, 1);
        await client.WriteDoubleAsync(57, 1046);
    }

    [Fact]
    public async Task BulkListingEndsAtOk()
    {
        var client = ClientAnswering(_ => new[] { "L", "101=1", "27=0", "120=3880", "OK" });

        var values = await client.ReadAllAsync();

        Assert.Equal(new Dictionary<int, int> { [101] = 1, [27] = 0, [120] = 3880 }, values);
    }

    [Fact]
    public async Task BulkListingWithoutOkKeepsWhatArrivedUntilTheTimeout()
    {
        // No OK ever arrives, so the listing only stops when the 500 ms token fires, and the two
        // pairs already received must still be returned.
        var client = ClientAnswering(_ => new[] { "101=1", "102=0" });
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));

        var values = await client.ReadAllAsync(cts.Token);

        Assert.Equal(2, values.Count);
    }

    [Fact]
    public async Task LinesRequestStopsTakingLinesAtItsMaximum()
    {
        // The script offers 5000 lines, but only the first two may be kept once the maximum of 2
        // is reached.
        var client = ClientAnswering(_ => Enumerable.Range(1, 5000).Select(i => $"line {i}"));

        var lines = await client.RequestLinesAsync("ls", 2, TimeSpan.FromSeconds(3));

        Assert.Equal(new[] { "line 1", "line 2" }, lines);
    }

    [Fact]
    public async Task ACommandThatCannotBeSentLeavesNoReplyHandlerBehind()
    {
        // Every send throws, so each request fails before any reply can arrive.
        var session = new ScriptedSession(_ => throw new IOException("session closed"));
        var client = new ClimateSyncClient(session);

        await Assert.ThrowsAsync<IOException>(() => client.ReadSingleAsync(27));
        await Assert.ThrowsAsync<IOException>(() => client.WriteSingleAsync(27, 1));
        await Assert.ThrowsAsync<IOException>(() => client.ReadAllAsync());
        // Each failed request must have removed the line handler it added, bringing the session's
        // listener count back to zero.
        await Forms.Until(() => session.LineListeners == 0, "the reply handlers to be removed", 5);
    }

    [Fact]
    public async Task ReadWithNoReplyEndsWithTheToken()
    {
        // The session never answers, so only the 300 ms token can end the read.
        var client = ClientAnswering(_ => Array.Empty<string>());
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.ReadSingleAsync(27, cts.Token));
    }
}
