/*
 * Checks the JSON text InputProtocol builds for each input message, so these strings must match
 * exactly what the host prints and parses: pointer coordinates, scroll deltas, escaped text and
 * key presses.
 */
using System.Globalization;
using EasyDisplay.WinUI;
using Xunit;

namespace EasyDisplay.Tests;

public class InputProtocolTests
{
    [Fact]
    public void PointKeepsTheDecimalPointUnderACommaCulture()
    {
        // A comma decimal separator on the current culture would turn 0.5 into "0,5" under
        // culture-sensitive formatting; the finally block restores the thread's culture for later
        // tests.
        var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        comma.NumberFormat.NumberDecimalSeparator = ",";
        var before = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = comma;
        try
        {
            // 0.5 becomes 0.5000, which shows four fixed decimals with a point.
            Assert.Equal("{\"t\":\"move\",\"x\":0.5000,\"y\":0.2500}", InputProtocol.Point("move", 0.5, 0.25));
        }
        finally { CultureInfo.CurrentCulture = before; }
    }

    [Fact]
    public void ScrollPassesTheDeltaThrough()
    {
        Assert.Equal("{\"t\":\"scroll\",\"dx\":0,\"dy\":-120}", InputProtocol.Scroll(-120));
    }

    [Fact]
    public void TextEscapesQuotesAndBackslashesOnly()
    {
        // Only the quote and backslash gain a backslash, while é, < and & pass through as they
        // are.
        Assert.Equal("{\"t\":\"key\",\"text\":\"a\\\"b\\\\c é<&\"}", InputProtocol.Text("a\"b\\c é<&"));
    }

    [Fact]
    public void TryPressSendsMappedKeysOnly()
    {
        Assert.True(InputProtocol.TryPress(13, out var enter));
        Assert.Equal("{\"t\":\"press\",\"code\":36}", enter);
        // Key 65 is not mapped, so it returns false with an empty string rather than null.
        Assert.False(InputProtocol.TryPress(65, out var letter));
        Assert.Equal(string.Empty, letter);
    }
}
