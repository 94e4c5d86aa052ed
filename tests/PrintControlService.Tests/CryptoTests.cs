using PrintControl.Security;

namespace PrintControlService.Tests;

public class CryptoTests
{
    [Fact]
    public void Envelope_RoundTrips_AndPassesThroughWhatItCannotOpen()
    {
        var key = EnvelopeCrypto.DeriveKey("KEY-1", "agent");
        const string json = """{"quotaMode":"perUser","quotas":[]}""";

        var wire = EnvelopeCrypto.WrapJson(key, json);
        Assert.DoesNotContain("perUser", wire);
        Assert.NotEqual(wire, EnvelopeCrypto.WrapJson(key, json)); // fresh IV each time
        Assert.Equal(json, EnvelopeCrypto.UnwrapToJson(key, wire));

        Assert.Equal(wire, EnvelopeCrypto.UnwrapToJson(EnvelopeCrypto.DeriveKey("KEY-1", null), wire)); // wrong key
        Assert.Equal(json, EnvelopeCrypto.UnwrapToJson(key, json)); // plain cloud answer
    }
}
