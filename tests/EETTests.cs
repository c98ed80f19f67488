using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using Xunit;

// EETXml keeps its state in static fields, and the EEZ tests change the default proxy.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
  // The stand-in EET and EEZ services, started once in the test process on a port of their own.
  static class StandIn
  {
    /// <summary>
    /// A static constructor runs once, on the first access to StandIn, so tests that never call Url
    /// never start the listener.
    /// </summary>
    static StandIn() { WebServices.Program.Start(18087); }

    public static string Url(string parPath)
    {
      return "http://127.0.0.1:18087" + parPath;
    }
  }

  public class EETTests
  {
    static readonly string NL = Environment.NewLine;
    /// <summary>
    /// The same file and the password "eet" are used in Config and again at the signature check.
    /// </summary>
    static readonly string Pfx = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test.pfx");

    // Lines in parPrvni come first, so they win over the defaults behind them.
    static string Config(string parUrl, string parPrvni = "")
    {
      // A non-empty parPrvni must end with NL, because it is joined to the defaults directly, and
      // every caller adds one.
      return parPrvni + "EET=A" + NL + "EETCRF=FIL;" + Pfx + ";eet" + NL + "EETURL=" + parUrl + NL + "EETID=11;CZ00000019";
    }

    static string Data(string parPrvni = "")
    {
      // Amounts use a decimal comma, and CENAZ carries the rate letter, the base and the tax.
      // ParametryPln turns 100,00 into "100.00".
      return parPrvni + "POKL=Q-126-R" + NL + "DOKCIS=0/6460/ZQ42" + NL + "DOKTIM=2026-12-13T10:15:00" + NL + "CENA=121,00" + NL + "CENAZ=Z;100,00;21,00" + NL + "RZ=1";
    }

    static Dictionary<string, string> Vysledek(string parVystup)
    {
      // The key is the text before the first '=' and the value is everything after it, so PKP
      // keeps its base64 '=' padding. A line without '=' makes Substring throw, and a repeated key
      // makes ToDictionary throw.
      return parVystup.Split(new[] { NL }, StringSplitOptions.None).ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
    }

    [Fact]
    public void OfflineRegistrationSavesSignedRequestAndReturnsCodes()
    {
      // With the default RZ=1 and an unreachable URL, the result is RESULT 1 with no error code,
      // unlike RZ=0 in the server failure test.
      var res = Vysledek(EET.EET.EETWeb(Config("http://127.0.0.1:1/eet/v3"), Data()));

      Assert.Equal("1", res["RESULT"]);
      Assert.Equal("0;;", res["ERREET"]);
      var pkp = Convert.FromBase64String(res["PKP"]);
      // BKP is the SHA-1 of the PKP bytes in upper-case hex: 40 digits in five groups of eight
      // with four dashes, which gives 44 characters.
      Assert.Matches("^([0-9A-F]{8}-){4}[0-9A-F]{8}$", res["BKP"]);
      Assert.Equal(BitConverter.ToString(SHA1.Create().ComputeHash(pkp)).Replace("-", ""), res["BKP"].Replace("-", ""));

      // The library writes the signed request to this fixed path, and the test reads it back from
      // there.
      var saved = XDocument.Load("c:\\dokumenty\\rptdat\\EETXML.xml");
      Assert.Single(saved.Descendants(XName.Get("SignatureValue", "http://www.w3.org/2000/09/xmldsig#")));
      Assert.Equal(res["PKP"], saved.Descendants().Single(e => e.Name.LocalName == "pkp").Value);
      var d = saved.Descendants().Single(e => e.Name.LocalName == "Data");
      // The six Data attributes are joined with '|' in this order. Only the first five are
      // compared as text, and celk_trzba is covered by the signature check below.
      var podepsano = string.Join("|", new[] { "dic_popl", "id_provoz", "id_pokl", "porad_cis", "dat_trzby", "celk_trzba" }.Select(a => d.Attribute(a).Value));
      Assert.StartsWith("CZ00000019|11|Q-126-R|0/6460/ZQ42|2026-12-13T10:15:00", podepsano);
      var rsa = new X509Certificate2(Pfx, "eet").GetRSAPublicKey();
      // PKP must be an RSA PKCS#1 SHA-256 signature over the UTF-8 bytes of the joined string,
      // made with the key in test.pfx.
      Assert.True(rsa.VerifyData(Encoding.UTF8.GetBytes(podepsano), pkp, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    /// <summary>
    /// Each row gives the expected ERREET code, a config line to put in front, a data line to put
    /// in front, and an optional prefix whose config lines are removed. For example,
    /// "EETCRF=FIL;PFX;spatne" points at test.pfx with a wrong password and expects 1024.
    /// </summary>
    [Theory]
    [InlineData("1021", "EET=B", "")]
    [InlineData("1022", "EETID=", "")]
    [InlineData("1022", "EETCRF=", "")]
    [InlineData("1022", "EETURL=", "")]
    [InlineData("1023", "", "POKL=")]
    [InlineData("1024", "EETCRF=FIL;PFX;spatne", "")]
    [InlineData("1021", "", "", "EET=")]
    [InlineData("1022", "", "", "EETURL=")]
    [InlineData("1022", "", "", "EETID=")]
    public void ConfigurationErrorsGiveResult2(string parKod, string parConfig, string parData, string parBez = null)
    {
      // parBez drops the config line that starts with it.
      var config = Config("http://127.0.0.1:1/eet/v3", parConfig.Replace("PFX", Pfx) + NL).Split(new[] { NL }, StringSplitOptions.None).Where(l => parBez == null || !l.StartsWith(parBez));
      // An empty parConfig or parData still adds NL, which leaves a blank first line in the text.
      var res = Vysledek(EET.EET.EETWeb(string.Join(NL, config), Data(parData + NL)));

      Assert.Equal("2", res["RESULT"]);
      Assert.StartsWith(parKod + ";", res["ERREET"]);
      // No BKP is returned when the configuration is wrong.
      Assert.False(res.ContainsKey("BKP"));
    }

    [Fact]
    public void ServerFailureFallsBackToResult1WithCodes()
    {
      // With RZ=0 and nothing reachable, the result stays RESULT 1, with 1026 and the transport
      // error text, and both codes are still returned.
      var res = Vysledek(EET.EET.EETWeb(Config("http://127.0.0.1:1/eet/v3"), Data("RZ=0" + NL)));

      Assert.Equal("1", res["RESULT"]);
      Assert.StartsWith("1026;ERROR VYSTUP: ", res["ERREET"]);
      Assert.Equal(44, res["BKP"].Length);
      Assert.True(res.ContainsKey("PKP"));

      // Well-formed XML without Odpoved: the EEZ stand-in's answer.
      res = Vysledek(EET.EET.EETWeb(Config(StandIn.Url("/EEZWs/EEZWs.aspx")), Data("RZ=0" + NL)));
      Assert.Equal("1", res["RESULT"]);
      Assert.StartsWith("1027;", res["ERREET"]);
    }

    [Fact]
    public void ParametryPlnRules()
    {
      // ParametryPln fills the static EETDat and EETCfg without contacting the URL. EETTIMEOUT is
      // in seconds, so 5 becomes 5000. The third EETID field is EETID_pover. With EET=A_L, MZ=0
      // gives an empty Overeni.
      EET.EETXml.ParametryPln(Config("http://x/eet/v3", "EET=A_L" + NL + "EETTIMEOUT=5" + NL + "EETID=11;CZ00000019;CZ683555118" + NL), Data("MZ=0" + NL + "CENA1=x;5,50;0,83" + NL));
      Assert.Equal("121.00", EET.EETXml.EETDat.Cena);
      Assert.Equal("100.00", EET.EETXml.EETDat.CenaZ_zaklad);
      Assert.Equal("21.00", EET.EETXml.EETDat.CenaZ_dan);
      Assert.Equal("5.50", EET.EETXml.EETDat.Cena1_zaklad);
      Assert.Equal("0.83", EET.EETXml.EETDat.Cena1_dan);
      Assert.Equal("11", EET.EETXml.EETCfg.EETID_provoz);
      Assert.Equal("CZ00000019", EET.EETXml.EETCfg.EETID_popl);
      Assert.Equal("CZ683555118", EET.EETXml.EETCfg.EETID_pover);
      Assert.Equal(5000, EET.EETXml.EETCfg.EETTimeOutMl);
      Assert.Equal("", EET.EETXml.EETCfg.Overeni);

      // A value that is not a number falls back to 2000 ms, and EETID_pover is reset to null
      // rather than kept from the call before. Under EET=A_L with no MZ line, Overeni becomes
      // "true".
      EET.EETXml.ParametryPln(Config("http://x/eet/v3", "EET=A_L" + NL + "EETTIMEOUT=x" + NL), Data());
      Assert.Equal(2000, EET.EETXml.EETCfg.EETTimeOutMl);
      Assert.Equal("true", EET.EETXml.EETCfg.Overeni);
      Assert.Null(EET.EETXml.EETCfg.EETID_pover);

      // A negative timeout also gives 2000, and MZ=1 gives "true" under EET=A.
      EET.EETXml.ParametryPln(Config("http://x/eet/v3", "EET=A" + NL + "EETTIMEOUT=-3" + NL), Data("MZ=1" + NL));
      Assert.Equal(2000, EET.EETXml.EETCfg.EETTimeOutMl);
      Assert.Equal("true", EET.EETXml.EETCfg.Overeni);
    }

    [Fact]
    public void OnlineRegistrationReturnsFik()
    {
      // RZ=0 online returns a FIK and no PKP.
      var res = Vysledek(EET.EET.EETWeb(Config(StandIn.Url("/eet/v3")), Data("RZ=0" + NL)));

      Assert.Equal("0", res["RESULT"]);
      Assert.Equal("0;;", res["ERREET"]);
      Assert.Equal(44, res["BKP"].Length);
      Assert.Equal(39, res["FIK"].Length);
      Assert.False(res.ContainsKey("PKP"));

      res = Vysledek(EET.EET.EETWeb(Config(StandIn.Url("/eet/v3")), Data("RZ=2" + NL)));
      Assert.Equal("0", res["RESULT"]);
      Assert.Equal(39, res["FIK"].Length);
      // With RZ=2, PKP is also returned: 344 base64 characters, which is 86 groups of four
      // encoding a 256-byte signature.
      Assert.Equal(344, res["PKP"].Length);
    }

    [Fact]
    public void VerificationModeReturnsEmptyFik()
    {
      var res = Vysledek(EET.EET.EETWeb(Config(StandIn.Url("/eet/v3")), Data("RZ=0" + NL + "MZ=1" + NL)));

      Assert.Equal("0", res["RESULT"]);
      Assert.Equal("", res["FIK"]);
    }

    [Fact]
    public void RejectedSaleGivesResult2WithServiceCode()
    {
      var res = Vysledek(EET.EET.EETWeb(Config(StandIn.Url("/eet/v3"), "EETID=11;CZ12" + NL), Data("RZ=0" + NL)));

      Assert.Equal("2", res["RESULT"]);
      Assert.StartsWith("6;", res["ERREET"]);
      Assert.False(res.ContainsKey("BKP"));
    }
  }
}
