using System.Text;
using Crumbs.Core;

namespace Crumbs.Tests;

/// <summary>Only refusals: no test makes a key or a token that passes the signature check.</summary>
[Collection("AppPaths")]
public class LicenseTests
{
    static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    static string Forged(string machine) =>
        B64Url(Encoding.UTF8.GetBytes($$"""{"v":1,"key":"CRMB-ABCD-EFGH-JKMN-PQRS","m":"{{machine}}","t":0,"p":"pro"}"""))
        + "." + B64Url(new byte[64]);

    [Fact]
    public void LoadRefusesAForgedLicenceFile()
    {
        var old = AppPaths.Data;
        AppPaths.Data = Directory.CreateTempSubdirectory().FullName;
        try
        {
            Assert.Null(License.Load()); // no file, no licence
            File.WriteAllText(Path.Combine(AppPaths.Data, "license"), Forged(License.MachineId) + "\n");
            Assert.Null(License.Load());
        }
        finally
        {
            Directory.Delete(AppPaths.Data, true);
            AppPaths.Data = old;
        }
    }

    [Fact]
    public void NormalizeFormatsGoodKeysAndRejectsOthers()
    {
        Assert.Equal("CRMB-ABCD-EFGH-JKMN-PQRS", License.Normalize("crmb abcd-efgh jkmn-pqrs"));
        Assert.Equal("CRMB-ABCD-EFGH-JKMN-PQRS", License.Normalize(" ABCDEFGHJKMNPQRS "));
        Assert.Null(License.Normalize("CRMB-ABCD-EFGH-JKMN")); // too short
        Assert.Null(License.Normalize("CRMB-ABCD-EFGH-JKMN-PQRST")); // too long
        Assert.Null(License.Normalize("CRMB-ABCD-EFGH-JKMN-PQR0")); // 0 is not in the alphabet
        Assert.Null(License.Normalize("CRMB-ABCD-EFGH-JKMN-PQRÉ")); // nor are non-ASCII letters
    }

    [Fact]
    public void VerifyRefusesMalformedAndUnsignedTokens()
    {
        // A token naming another machine; it can only fail the signature, as none here is valid.
        Assert.Null(License.Verify(Forged("another-machine")));
        var good = Forged(License.MachineId);
        Assert.Null(License.Verify(good + ".x")); // three parts
        Assert.Null(License.Verify(good.Split('.')[0])); // no signature
        Assert.Null(License.Verify(good.Split('.')[0] + "." + B64Url(new byte[63]))); // not 64 bytes
        Assert.Null(License.Verify("!!!." + good.Split('.')[1])); // payload not base64
    }
}
