/*
 * Checks IncomingCallText.Prompt: a one-to-one call names only the caller and ignores the list
 * passed in, while a group invitation lists up to three others and counts the rest, so five names
 * give three plus 2 more.
 */
using Rentaro.Wpf;
using Xunit;

namespace Rentaro.Tests;

public class CallTests
{
    [Fact]
    public void IncomingPromptNamesTheCallerAndAtMostThreeOfAGroup()
    {
        Assert.Equal("nikita звонит вам", IncomingCallText.Prompt("nikita", ["mira"], false));
        Assert.Equal("nikita зовёт в общий разговор", IncomingCallText.Prompt("nikita", [], true));
        Assert.Equal("nikita зовёт в общий разговор: a, b, c", IncomingCallText.Prompt("nikita", ["a", "b", "c"], true));
        Assert.Equal("nikita зовёт в общий разговор: a, b, c и ещё 2", IncomingCallText.Prompt("nikita", ["a", "b", "c", "d", "e"], true));
    }
}
