/*
 * Checks KeyText. Parse keeps each valid key once from whitespace-separated text and returns a
 * rejected count. Merge appends only keys that are not yet present and refuses any merge that
 * would go past Limit.
 */
namespace NORRORIO.VPN.Tests;

public class KeyTextTests
{
    [Fact]
    public void ParseKeepsValidKeysAndCountsRejected()
    {
        var (keys, rejected) = KeyText.Parse(Data.Key() + "\n vless://bad \t" + Data.Key() + "\r\nnoise");
        Assert.Equal(new[] { Data.Key() }, keys);
        Assert.Equal(1, rejected);
    }

    [Theory]
    [InlineData("just some text", 1)]
    [InlineData(" \r\n\t", 0)]
    public void ParseWithoutAnyKey(string text, int rejected)
    {
        var (keys, count) = KeyText.Parse(text);
        Assert.Equal((0, rejected), (keys.Length, count));
    }

    [Fact]
    public void MergeAddsOnlyNewKeysAndRefusesMoreThanLimit()
    {
        var (keys, added, first) = KeyText.Merge(["a", "b"], ["b", "c"]);
        Assert.Equal(new[] { "a", "b", "c" }, keys);
        Assert.Equal((1, 1), (added, first));
        // A list already at Limit refuses even one new key.
        var full = Enumerable.Range(0, KeyText.Limit).Select(i => "k" + i).ToArray();
        Assert.Throws<ArgumentException>(() => KeyText.Merge(full, ["new"]));
    }
}
