/*
 * Lists text forms TimeInputParser.TryParse accepts, with the TimeSpan each gives, and forms it
 * refuses.
 */
using SELVEZO.MediaStudio.Services;

namespace SELVEZO.MediaStudio.Tests;

public class TimeInputParserTests
{
    [Theory]
    [InlineData("62", 62)]
    [InlineData("1:30", 90)]
    [InlineData("01:02:03", 3723)]
    [InlineData("1,5", 1.5)]
    [InlineData("1h 2m 3s", 3723)]
    public void Accepted_forms(string text, double seconds)
    {
        Assert.True(TimeInputParser.TryParse(text, out var value));
        Assert.Equal(TimeSpan.FromSeconds(seconds), value);
    }

    [Theory]
    [InlineData("")]
    [InlineData("1:2:3:4")]
    [InlineData("1:75")]
    [InlineData("1.5:30")]
    [InlineData("-5")]
    [InlineData("2m30")]
    [InlineData("3x")]
    public void Rejected_forms(string text) => Assert.False(TimeInputParser.TryParse(text, out _));
}
