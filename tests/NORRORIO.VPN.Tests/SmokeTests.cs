namespace NORRORIO.VPN.Tests;

public class KeyTextTests
{
    [Fact]
    public void ParseKeepsValidKeysAndCountsRejected()
    {
        var good = "vless://00000000-0000-4000-8000-000000000001@127.0.0.1:443?security=reality&type=xhttp&pbk=AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA&sni=example.com#A";
        var (keys, rejected) = KeyText.Parse(good + "\n vless://bad \n" + good);
        Assert.Equal(new[] { good }, keys);
        Assert.Equal(1, rejected);
    }
}
