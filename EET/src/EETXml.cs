/*
 * Turns line-based configuration and sales text into a signed SOAP request. ParametryPln parses
 * "KEY=value" lines with FindParData into the static EETCfg and EETDat. It must run before
 * XmlTvor, which validates them, loads the certificate, stores PKP and BKP back into EETDat and
 * builds the Trzba element. EETPodpis then wraps that element in a WS-Security envelope, signing
 * it through SignedXmlWithId. XmlTvor also sets nsTrzba, which the caller needs when it reads the
 * reply. UlozXml writes text to a file.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.IO;
using System.Security.Cryptography.Xml;
using System.Deployment.Internal.CodeSigning;

namespace EET
{
  /// <summary>
  /// All members are static, so the parsed values, the computed codes and the namespace are shared
  /// by every caller until ParametryPln resets them.
  /// </summary>
  public class EETXml
  {
    public struct EETConfig
    {
      public string UUID;
      public string DatOdesl;
      public string Overeni;
      public string EET;
      public string EETID_provoz;
      public string EETID_popl;
      public string EETID_pover;
      /// <summary>
      /// Semicolon-separated certificate source: "FIL;path;password" is the only form that loads a
      /// certificate.
      /// </summary>
      public string EETCRF;
      public string EETURL;
      /// <summary>
      /// The last "/"-separated segment of EETURL, appended to the schema namespace base.
      /// </summary>
      public string EETURL_ver;
      public int EETTimeOutMl;
    }

    public struct EETData
    {
      public string Pokl;
      public string Pz;
      public string DokCis;
      public string DokTim;
      public string Cena;
      public string CenaZ_zaklad;
      public string CenaZ_dan;
      public string Cena0_zaklad;
      public string Cena0_dan;
      public string Cena1_zaklad;
      public string Cena1_dan;
      public string Cena2_zaklad;
      public string Cena2_dan;
      public string Zaloha;
      public string ZalZuc;
      /// <summary>
      /// Mode value: "1" skips sending, "3" gives rezim 1 and every other value gives rezim 0.
      /// </summary>
      public string Rz;
      /// <summary>
      /// PKP (Base64 signature) and BKP (grouped hex digest) are filled by XmlTvor, not parsed from
      /// input.
      /// </summary>
      public string PKP;
      public string BKP;
    }

    public static EETConfig EETCfg = new EETXml.EETConfig();
    public static EETData EETDat = new EETXml.EETData();
    /// <summary>
    /// Null until XmlTvor runs, which sets it anew on every call.
    /// </summary>
    public static XNamespace nsTrzba;

    public static string XmlTvor()
    {
      var errEET = "0";
      var errEETtext = "";
      nsTrzba = "http://fs.mfcr.cz/eet/schema/" + EETCfg.EETURL_ver;

      // The checks run in order and the first failure sets the code. EET must be non-empty and
      // start with A, X or N.
      if (string.IsNullOrEmpty(EETCfg.EET) || !"AXN".Contains(EETCfg.EET.Substring(0, 1)))
      {
        errEET = "1021";
        errEETtext = "Chybí Config nebo EET<>A/X/N";
      }
      else if (string.IsNullOrEmpty(EETCfg.EETID_provoz) || string.IsNullOrEmpty(EETCfg.EETCRF) || string.IsNullOrEmpty(EETCfg.EETURL))
      {
        errEET = "1022";
        errEETtext = "Chybí certifikát nebo URL";
      }
      else if (string.IsNullOrEmpty(EETDat.Pokl))
      {
        errEET = "1023";
        errEETtext = "Chybí identifikace pokladny";
      }

      if (errEET != "0")
        return "RESULT=2" + Environment.NewLine + "ERREET=" + errEET + ";" + errEETtext + ";";

      X509Certificate2 cert = null;
      string[] certParam = EETCfg.EETCRF.Split(new string[] { ";" }, StringSplitOptions.None);
      // A missing path or password part throws inside the try and leaves cert null. Any prefix
      // other than FIL, REG included, also leaves it null, so both end in code 1024.
      if (certParam[0] == "FIL")
      {
        try { cert = new X509Certificate2(certParam[1], certParam[2], X509KeyStorageFlags.Exportable); } catch { }
      }
      else if (certParam[0] == "REG")
      {
      }
      if (cert == null)
      {
        errEET = "1024";
        errEETtext = "Certifikát nelze načíst";
        return "RESULT=2" + Environment.NewLine + "ERREET=" + errEET + ";" + errEETtext + ";";
      }

      // Six fields joined by "|". For example popl "P", provoz "11", Pokl "K1", DokCis "7", DokTim
      // t and Cena "100.00" give "P|11|K1|7|t|100.00".
      string sKey = EETCfg.EETID_popl + "|" + EETCfg.EETID_provoz + "|" + EETDat.Pokl + "|" + EETDat.DokCis + "|" + EETDat.DokTim + "|" + EETDat.Cena;

      // The private key is exported with its private part and imported into a provider built with
      // CspParameters(24), and that provider performs the signing.
      byte[] PrivateKeyBlob = ((RSACryptoServiceProvider)cert.PrivateKey).ExportCspBlob(true);

      RSACryptoServiceProvider defKey = new RSACryptoServiceProvider(new CspParameters(24));
      defKey.ImportCspBlob(PrivateKeyBlob);

      RSAPKCS1SignatureFormatter RSAFormatter = new RSAPKCS1SignatureFormatter(defKey);
      RSAFormatter.SetHashAlgorithm("SHA256");

      // The SHA-256 hash of the UTF-8 bytes of sKey is signed with PKCS#1 v1.5, and the signature
      // bytes are stored as Base64 in PKP.
      var hash = SHA256.Create("SHA256").ComputeHash(Encoding.UTF8.GetBytes(sKey));
      byte[] signhash = RSAFormatter.CreateSignature(hash);
      EETDat.PKP = Convert.ToBase64String(signhash);

      // SHA-1 of the signature bytes gives 20 bytes, which is 40 uppercase hex characters once
      // BitConverter's dashes are removed. These are cut into five groups of 8, such as
      // "0123ABCD-…".
      var sha1byte = SHA1.Create("SHA1").ComputeHash(signhash);
      EETDat.BKP = BitConverter.ToString(sha1byte).Replace("-", string.Empty);
      EETDat.BKP = EETDat.BKP.Substring(0, 8) + "-" + EETDat.BKP.Substring(8, 8) + "-" + EETDat.BKP.Substring(16, 8) + "-" + EETDat.BKP.Substring(24, 8) + "-" + EETDat.BKP.Substring(32, 8);

      XElement eetHlavicka = new XElement(nsTrzba + "Hlavicka");
      XAttribute eetUUID_zpravy = new XAttribute("uuid_zpravy", EETCfg.UUID);
      eetHlavicka.Add(eetUUID_zpravy);
      XAttribute eetDat_odesl = new XAttribute("dat_odesl", EETCfg.DatOdesl);
      eetHlavicka.Add(eetDat_odesl);
      XAttribute eetPrvni_zaslani = new XAttribute("prvni_zaslani", EETDat.Pz);
      eetHlavicka.Add(eetPrvni_zaslani);

      // Overeni is either "true" or empty, so the attribute appears only in the "true" case.
      if (!string.IsNullOrEmpty(EETCfg.Overeni))
      {
        XAttribute eetOvereni = new XAttribute("overeni", EETCfg.Overeni);
        eetHlavicka.Add(eetOvereni);
      }

      XElement eetData = new XElement(nsTrzba + "Data");
      XAttribute eetDic_popl = new XAttribute("dic_popl", EETCfg.EETID_popl);
      eetData.Add(eetDic_popl);
      if (!string.IsNullOrEmpty(EETCfg.EETID_pover))
      {
        XAttribute eetDic_pover = new XAttribute("dic_poverujiciho", EETCfg.EETID_pover);
        eetData.Add(eetDic_pover);
      }
      XAttribute eetId_provoz = new XAttribute("id_provoz", EETCfg.EETID_provoz);
      eetData.Add(eetId_provoz);
      XAttribute eetId_pokl = new XAttribute("id_pokl", EETDat.Pokl);
      eetData.Add(eetId_pokl);
      XAttribute eetPorad_cis = new XAttribute("porad_cis", EETDat.DokCis);
      eetData.Add(eetPorad_cis);
      XAttribute eetDat_trzby = new XAttribute("dat_trzby", EETDat.DokTim);
      eetData.Add(eetDat_trzby);
      XAttribute eetCelk_trzba = new XAttribute("celk_trzba", EETDat.Cena);
      eetData.Add(eetCelk_trzba);

      // Each base/tax pair is added only when its base is non-empty, so a CENAx line with fewer
      // than three parts leaves the fields null and adds nothing.
      if (!string.IsNullOrEmpty(EETDat.CenaZ_zaklad))
      {
        XAttribute eetZakl_dan1 = new XAttribute("zakl_dan1", EETDat.CenaZ_zaklad);
        eetData.Add(eetZakl_dan1);
        XAttribute eetDan1 = new XAttribute("dan1", EETDat.CenaZ_dan);
        eetData.Add(eetDan1);
      }
      if (!string.IsNullOrEmpty(EETDat.Cena0_zaklad))
      {
        XAttribute eetZakl_nepodl_dph = new XAttribute("zakl_nepodl_dph", EETDat.Cena0_zaklad);
        eetData.Add(eetZakl_nepodl_dph);
      }
      if (!string.IsNullOrEmpty(EETDat.Cena1_zaklad))
      {
        XAttribute eetZakl_dan2 = new XAttribute("zakl_dan2", EETDat.Cena1_zaklad);
        eetData.Add(eetZakl_dan2);
        XAttribute eetDan2 = new XAttribute("dan2", EETDat.Cena1_dan);
        eetData.Add(eetDan2);
      }
      if (!string.IsNullOrEmpty(EETDat.Cena2_zaklad))
      {
        XAttribute eetZakl_dan3 = new XAttribute("zakl_dan3", EETDat.Cena2_zaklad);
        eetData.Add(eetZakl_dan3);
        XAttribute eetDan3 = new XAttribute("dan3", EETDat.Cena2_dan);
        eetData.Add(eetDan3);
      }
      if (!string.IsNullOrEmpty(EETDat.Zaloha))
      {
        XAttribute eetUrceno_cerp_zuct = new XAttribute("urceno_cerp_zuct", EETDat.Zaloha);
        eetData.Add(eetUrceno_cerp_zuct);
      }
      if (!string.IsNullOrEmpty(EETDat.ZalZuc))
      {
        XAttribute eetCerp_zuct = new XAttribute("cerp_zuct", EETDat.ZalZuc);
        eetData.Add(eetCerp_zuct);
      }
      XAttribute eetRezim = new XAttribute("rezim", EETDat.Rz == "2" ? "0" : (EETDat.Rz == "3" ? "1" : "0"));
      eetData.Add(eetRezim);

      XElement eetKontrolniKody = new XElement(nsTrzba + "KontrolniKody");
      XElement eetPkp = new XElement(nsTrzba + "pkp", EETDat.PKP);
      XAttribute eetPkpEncoding = new XAttribute("encoding", "base64");
      eetPkp.Add(eetPkpEncoding);
      XAttribute eetPkpCipher = new XAttribute("cipher", "RSA2048");
      eetPkp.Add(eetPkpCipher);
      XAttribute eetPkpDigest = new XAttribute("digest", "SHA256");
      eetPkp.Add(eetPkpDigest);
      XElement eetBkp = new XElement(nsTrzba + "bkp", EETDat.BKP);
      XAttribute eetBkpEncoding = new XAttribute("encoding", "base16");
      eetBkp.Add(eetBkpEncoding);
      XAttribute eetBkpDigest = new XAttribute("digest", "SHA1");
      eetBkp.Add(eetBkpDigest);
      eetKontrolniKody.Add(eetPkp);
      eetKontrolniKody.Add(eetBkp);

      // The xmlns attribute makes nsTrzba the default namespace when serialized, so child elements
      // carry no prefix.
      XElement eetBody = new XElement(nsTrzba + "Trzba",
        new XAttribute("xmlns", nsTrzba),
        eetHlavicka,
        eetData,
        eetKontrolniKody
        );

      // The element is reloaded as an XmlDocument because the signing code works on XmlDocument
      // nodes.
      XmlDocument trzba = new XmlDocument();
      trzba.LoadXml(eetBody.ToString());

      // Registers a signature description for the rsa-sha256 URI so SignedXml can compute that
      // method. The type comes from System.Deployment.Internal.CodeSigning.
      CryptoConfig.AddAlgorithm(typeof(RSAPKCS1SHA256SignatureDescription), "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256");
      var res = EETPodpis.sign(trzba.DocumentElement, cert);

      StringWriter sw = new StringWriter();
      XmlTextWriter xw = new XmlTextWriter(sw);
      res.WriteTo(xw);
      return sw.ToString();
    }

    /// <summary>
    /// Both inputs are split on Environment.NewLine, so lines separated only by "\n" on Windows
    /// stay together as one line. The structs are replaced first, so values from an earlier call
    /// never carry over.
    /// </summary>
    public static void ParametryPln(string parConfig, string parData)
    {
      var Config = parConfig.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
      var Data = parData.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);

      EETCfg = new EETXml.EETConfig();
      EETDat = new EETXml.EETData();

      EETCfg.UUID = Guid.NewGuid().ToString("D");
      // Local send time with its UTC offset, in the same format as DokTim below.
      EETCfg.DatOdesl = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"); // "2016-09-30T16:28:10+01:00";

      EETCfg.EET = FindParData(Config, "EET=", "");
      // Overeni becomes "true" when the third character of EET is "L", as in "A.L". An MZ line in
      // the data overrides this below.
      EETCfg.Overeni = EETCfg.EET.Length > 2 && EETCfg.EET.Substring(2, 1) == "L" ? "true" : "";
      EETCfg.EETCRF = FindParData(Config, "EETCRF=");
      EETCfg.EETURL = FindParData(Config, "EETURL=", "");
      if (EETCfg.EETURL == "comarrtest") EETCfg.EETURL = "https://web.eet-gateway.example/EETWs/EETWs.aspx";
      string[] urlver = EETCfg.EETURL.Split(new string[] { "/" }, StringSplitOptions.None);
      // A URL ending in "/" yields an empty version segment.
      EETCfg.EETURL_ver = urlver[urlver.Length - 1];
      string eetTO = FindParData(Config, "EETTIMEOUT=", "2");
      // The value is in seconds. "5" becomes 5000 ms, and the default "2" becomes 2000.
      // Non-numeric, zero or negative values also fall back to 2000.
      if (!int.TryParse(eetTO, out EETCfg.EETTimeOutMl) || EETCfg.EETTimeOutMl <= 0) EETCfg.EETTimeOutMl = 2000; else EETCfg.EETTimeOutMl = EETCfg.EETTimeOutMl * 1000;

      // The expected layout is "provoz;popl;pover". Missing trailing parts leave popl or pover
      // null, and a null pover omits dic_poverujiciho.
      var eetID = FindParData(Config, "EETID=", "").Split(new string[] { ";" }, StringSplitOptions.None);
      EETCfg.EETID_provoz = eetID[0];
      if (eetID.Length > 1) EETCfg.EETID_popl = eetID[1];
      if (eetID.Length > 2) EETCfg.EETID_pover = eetID[2];

      EETDat.Pz = FindParData(Data, "PZ=", "1");
      var eetOvereni = FindParData(Data, "MZ=");
      // MZ "1" gives "true" and any other present value gives "". When MZ is absent, the
      // EET-derived value stays.
      if (eetOvereni != null) EETCfg.Overeni = eetOvereni == "1" ? "true" : "";

      EETDat.Rz = FindParData(Data, "RZ=", "0");
      EETDat.Pokl = FindParData(Data, "POKL=", "");
      EETDat.DokCis = FindParData(Data, "DOKCIS=", "");
      EETDat.DokTim = FindParData(Data, "DOKTIM=", "");

      // DateTime.Parse uses the current culture, and an empty or unparseable DOKTIM throws out of
      // ParametryPln.
      DateTime datum = DateTime.Parse(EETDat.DokTim);
      EETDat.DokTim = datum.ToString("yyyy-MM-ddTHH:mm:sszzz"); //"2016-09-30T16:28:10+01:00";

      // Decimal commas become dots, so "12,50" becomes "12.50".
      EETDat.Cena = FindParData(Data, "CENA=", "").Replace(",", ".");
      // Parts are split on ";": part 0 is ignored, part 1 is the base and part 2 the tax. For
      // example "x;100,00;21,00" gives base "100.00" and tax "21.00".
      var cenaZ = FindParData(Data, "CENAZ=", "").Replace(",", ".").Split(new string[] { ";" }, StringSplitOptions.None); if (cenaZ.Length > 2) { EETDat.CenaZ_zaklad = cenaZ[1]; EETDat.CenaZ_dan = cenaZ[2]; }
      var cena0 = FindParData(Data, "CENA0=", "").Replace(",", ".").Split(new string[] { ";" }, StringSplitOptions.None); if (cena0.Length > 2) { EETDat.Cena0_zaklad = cena0[1]; EETDat.Cena0_dan = cena0[2]; }
      var cena1 = FindParData(Data, "CENA1=", "").Replace(",", ".").Split(new string[] { ";" }, StringSplitOptions.None); if (cena1.Length > 2) { EETDat.Cena1_zaklad = cena1[1]; EETDat.Cena1_dan = cena1[2]; }
      var cena2 = FindParData(Data, "CENA2=", "").Replace(",", ".").Split(new string[] { ";" }, StringSplitOptions.None); if (cena2.Length > 2) { EETDat.Cena2_zaklad = cena2[1]; EETDat.Cena2_dan = cena2[2]; }

      // There is no default here, so an absent line leaves the field null and its attribute is not
      // added.
      var cenaZal = FindParData(Data, "ZALOHA=");
      if (cenaZal != null) EETDat.Zaloha = cenaZal.Replace(",", ".");
      var cenaZuc = FindParData(Data, "ZALZUC=");
      if (cenaZuc != null) EETDat.ZalZuc = cenaZuc.Replace(",", ".");
    }

    /// <summary>
    /// The first line starting with parTyp wins. Replace removes every occurrence of the prefix,
    /// not only the leading one: "EET=A" gives "A". When nothing matches, parDefValue is returned,
    /// which may be null.
    /// </summary>
    public static string FindParData(string[] parData, string parTyp, string parDefValue = null)
    {
      var data = Array.Find(parData, element => element.StartsWith(parTyp));
      if (data != null)
        data = data.Replace(parTyp, "");
      else if (parDefValue != null)
        data = parDefValue;
      return data;
    }

    /// <summary>
    /// "Rewrite" truncates through FileMode.Create, and any other value keeps the content. The text
    /// is then appended in the system default encoding. All exceptions are ignored, so a failed
    /// write does not stop the caller.
    /// </summary>
    public static void UlozXml(string parVystup, string parSoubor, string parTypUloz = "Append")
    {
      var fileparam = FileMode.Append;
      if (parTypUloz == "Rewrite") fileparam = FileMode.Create;
      try
      {
        FileStream fcreate = new FileStream(parSoubor, fileparam, FileAccess.Write, FileShare.Write);
        fcreate.Close();
        using (var sw = new StreamWriter(parSoubor, true, System.Text.Encoding.Default))
          sw.Write(parVystup);
      }
      catch { }
    }

  }

  /// <summary>
  /// Places the Trzba element into a SOAP template and fills the template's Signature and
  /// BinarySecurityToken from a freshly computed signature.
  /// </summary>
  class EETPodpis
  {
    public static XmlDocument sign(XmlNode trzba, X509Certificate2 cert)
    {
      XmlDocument xmlVzor = XmlVzor();

      // The node must be imported into the template document before it can be appended to
      // soap:Body, which carries wsu:Id "id123".
      trzba = xmlVzor.ImportNode(trzba, true);
      XmlNode body = xmlVzor.GetElementsByTagName("soap:Body")[0];
      body.AppendChild(trzba);

      // The private key is copied through its XML form into a new provider built with
      // CspParameters(24), which becomes the signing key.
      string xmlPrivateKey = cert.PrivateKey.ToXmlString(true);
      RSACryptoServiceProvider csp = new RSACryptoServiceProvider(new CspParameters(24));
      csp.PersistKeyInCsp = true;
      csp.FromXmlString(xmlPrivateKey);      

      // The reference "#id123" points at a wsu:Id attribute. SignedXmlWithId resolves that
      // attribute when the base lookup returns null.
      var signedXml = new SignedXmlWithId(xmlVzor);
      signedXml.SigningKey = csp;
      signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
      signedXml.SignedInfo.CanonicalizationMethod = "http://www.w3.org/2001/10/xml-exc-c14n#";
      var reference = new Reference();
      reference.AddTransform(new XmlDsigExcC14NTransform());
      reference.Uri = "#id123";
      reference.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";
      signedXml.AddReference(reference);
      signedXml.KeyInfo = new KeyInfo();
      signedXml.KeyInfo.AddClause(new KeyInfoX509Data(cert));

      // This digests the body after the exc-c14n transform and signs SignedInfo, so it must run
      // before the parts are copied out below.
      signedXml.ComputeSignature();

      // Only SignedInfo and SignatureValue are taken from the generated signature. The template
      // keeps its own KeyInfo, which points to the BinarySecurityToken, and that token gets the
      // Base64 certificate text from the generated KeyInfo.
      XmlElement xmlDigitalSignature = signedXml.GetXml();
      XmlNode nodeOriginal = xmlVzor.GetElementsByTagName("Signature")[0];
      XmlNode nodeNew = xmlDigitalSignature.GetElementsByTagName("SignedInfo")[0];
      body = xmlVzor.GetElementsByTagName("SignedInfo")[0];
      nodeOriginal.ReplaceChild(nodeNew, body);
      nodeNew = xmlDigitalSignature.GetElementsByTagName("SignatureValue")[0];
      body = xmlVzor.GetElementsByTagName("SignatureValue")[0];
      nodeOriginal.ReplaceChild(nodeNew, body);

      nodeOriginal = xmlVzor.GetElementsByTagName("wsse:BinarySecurityToken")[0];
      body = xmlDigitalSignature.GetElementsByTagName("X509Certificate")[0];
      nodeOriginal.InnerText = body.InnerText;

      return xmlVzor;
    }

    /// <summary>
    /// Builds the empty envelope: a wsse:Security header holding a BinarySecurityToken with id
    /// X509ABC, a Signature skeleton referring to it, and a soap:Body with wsu:Id id123.
    /// </summary>
    protected static XmlDocument XmlVzor()
    {
      StringBuilder sb = new StringBuilder("<soap:Envelope xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'>");
      sb.Append("<soap:Header>");
      sb.Append("<wsse:Security xmlns:wsse='http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd' ");
      sb.Append("xmlns:wsu='http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd' ");
      sb.Append("soap:mustUnderstand='1'>");
      sb.Append("<wsse:BinarySecurityToken EncodingType='http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary' ");
      sb.Append("ValueType='http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3' wsu:Id='X509ABC'/>");
      sb.Append("<Signature xmlns='http://www.w3.org/2000/09/xmldsig#'>");
      sb.Append("<SignedInfo/><SignatureValue/><KeyInfo><wsse:SecurityTokenReference xmlns=''>");
      sb.Append("<wsse:Reference URI='#X509ABC' ValueType='http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3'/>");
      sb.Append("</wsse:SecurityTokenReference></KeyInfo></Signature></wsse:Security>");
      sb.Append("</soap:Header>");
      sb.Append("<soap:Body xmlns:wsu='http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd' wsu:Id='id123'/>");
      sb.Append("</soap:Envelope>");

      XmlDocument xmlPrazdny = new XmlDocument();
      // Whitespace is preserved so the document is kept exactly as loaded.
      xmlPrazdny.PreserveWhitespace = true;
      xmlPrazdny.LoadXml(sb.ToString());

      return xmlPrazdny;
    }
  }

  /// <summary>
  /// Extends SignedXml so that references can find elements by the WS-Security utility Id
  /// attribute.
  /// </summary>
  public class SignedXmlWithId : SignedXml
  {
    public SignedXmlWithId(XmlDocument xml) : base(xml) { }

    public SignedXmlWithId(XmlElement xmlElement) : base(xmlElement) { }

    /// <summary>
    /// The standard lookup runs first. Only when it finds nothing does an XPath search for any
    /// element whose wsu:Id equals id, inserted between double quotes.
    /// </summary>
    public override XmlElement GetIdElement(XmlDocument doc, string id)
    {
      var idElem = base.GetIdElement(doc, id);

      if (idElem == null)
      {
        var nsm = new XmlNamespaceManager(doc.NameTable);
        nsm.AddNamespace("wsu", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd");
        idElem = doc.SelectSingleNode("//*[@wsu:Id=\"" + id + "\"]", nsm) as XmlElement;
      }

      return idElem;
    }
  }

}
