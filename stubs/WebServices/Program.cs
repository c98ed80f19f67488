// Stand-in for the EET registration service and the EEZ web service, which can't be reached from
// here. `mono WebServices.exe [PORT]` (default 8087) answers POSTs on http://*:PORT/ until stopped:
// the path /EEZWs/EEZWs.aspx as the EEZ web service, any other as the EET service.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace WebServices
{
  public static class Program
  {
    static void Main(string[] args)
    {
      Start(args.Length > 0 ? int.Parse(args[0]) : 8087);
      Console.WriteLine("listening");
      Thread.Sleep(Timeout.Infinite);
    }

    public static void Start(int parPort)
    {
      CryptoConfig.AddAlgorithm(typeof(System.Deployment.Internal.CodeSigning.RSAPKCS1SHA256SignatureDescription), "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256");
      var listener = new HttpListener();
      listener.Prefixes.Add("http://*:" + parPort + "/");
      listener.Start();
      new Thread(() =>
      {
        while (true)
        {
          var context = listener.GetContext();
          string vstup = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
          string vystup = context.Request.Url.AbsolutePath == "/EEZWs/EEZWs.aspx"
            ? new XElement("Vystup", vstup).ToString()
            : Eet(vstup);
          var bytes = Encoding.UTF8.GetBytes(vystup);
          context.Response.ContentType = "text/xml; charset=utf-8";
          context.Response.OutputStream.Write(bytes, 0, bytes.Length);
          context.Response.Close();
        }
      }) { IsBackground = true }.Start();
    }

    // Checks the signed sale as the EET service does and answers Potvrzeni with a new FIK, or Chyba.
    static string Eet(string parVstup)
    {
      var doc = new XmlDocument();
      doc.PreserveWhitespace = true;
      doc.LoadXml(parVstup);
      var nsm = new XmlNamespaceManager(doc.NameTable);
      nsm.AddNamespace("wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
      nsm.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
      var cert = new X509Certificate2(Convert.FromBase64String(doc.SelectSingleNode("//wsse:BinarySecurityToken", nsm).InnerText));
      var signedXml = new EET.SignedXmlWithId(doc);
      signedXml.LoadXml((XmlElement)doc.SelectSingleNode("//ds:Signature", nsm));

      var trzba = XElement.Parse(doc.SelectSingleNode("//*[local-name()='Trzba']").OuterXml);
      XNamespace ns = trzba.Name.Namespace;
      var pkp = Convert.FromBase64String(trzba.Descendants(ns + "pkp").First().Value);
      var bkp = BitConverter.ToString(SHA1.Create().ComputeHash(pkp)).Replace("-", "");
      bkp = string.Join("-", Enumerable.Range(0, 5).Select(i => bkp.Substring(i * 8, 8)));
      var dic = (string)trzba.Element(ns + "Data").Attribute("dic_popl") ?? "";

      XElement vysledek;
      // Only the signature, the BKP, the DIC pattern and verification mode are checked in this
      // stub; the EET service also rejects a message that fails its XML schema, which this stub
      // never does.
      if (!signedXml.CheckSignature(cert, true))
        vysledek = Chyba(ns, 4, "Neplatny podpis SOAP zpravy");
      else if (trzba.Descendants(ns + "bkp").First().Value != bkp)
        vysledek = Chyba(ns, 5, "Neplatny kontrolni bezpecnostni kod poplatnika (BKP)");
      else if (!System.Text.RegularExpressions.Regex.IsMatch(dic, "^CZ[0-9]{8,10}$"))
        vysledek = Chyba(ns, 6, "DIC poplatnika ma chybnou strukturu");
      else if ((string)trzba.Element(ns + "Hlavicka").Attribute("overeni") == "true")
        vysledek = Chyba(ns, 0, "Datovou zpravu evidovane trzby v overovacim modu se podarilo zpracovat");
      else
        vysledek = new XElement(ns + "Potvrzeni", new XAttribute("fik", Guid.NewGuid().ToString("D") + "-" + new Random().Next(256).ToString("x2")));

      XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
      return new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", soap),
        new XElement(soap + "Body",
          new XElement(ns + "Odpoved",
            new XElement(ns + "Hlavicka", new XAttribute("uuid_zpravy", (string)trzba.Element(ns + "Hlavicka").Attribute("uuid_zpravy")), new XAttribute("bkp", bkp), new XAttribute("dat_prij", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"))),
            vysledek))).ToString();
    }

    static XElement Chyba(XNamespace parNs, int parKod, string parText)
    {
      return new XElement(parNs + "Chyba", new XAttribute("kod", parKod), parText);
    }
  }
}
