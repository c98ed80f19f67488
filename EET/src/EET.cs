/*
 * Sends one sales record to a web service and turns the outcome into a line-based text result.
 * EETWeb has EETXml.ParametryPln fill the static config and data fields, then has EETXml.XmlTvor
 * build the signed SOAP envelope and compute BKP and PKP. It saves the envelope to a file, then
 * either returns early or posts it and reads the Odpoved element. All state passes through
 * EETXml's static fields, so each call overwrites the previous call's values.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace EET
{ 
  public class EET
  {
    public static string EETWeb(string parConfig, string parData)
    {
      var errEET = "0";
      var errEETtext = "";
      EETXml.ParametryPln(parConfig, parData);

      var send = EETXml.XmlTvor();
      // XmlTvor returns a finished RESULT=2 text instead of XML when its configuration or
      // certificate checks fail, so that text is passed back unchanged.
      if (send.StartsWith("RESULT=2")) return send;

      EETXml.UlozXml(send, "c:\\dokumenty\\rptdat\\EETXML.xml", "Rewrite");
      // With Rz equal to "1" nothing is sent, and the locally computed codes are returned with
      // RESULT=1.
      if (EETXml.EETDat.Rz == "1") return "RESULT=1" + Environment.NewLine + "ERREET=0;;" + Environment.NewLine + "BKP=" + EETXml.EETDat.BKP + Environment.NewLine + "PKP=" + EETXml.EETDat.PKP;

      string data = "";

      System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;      
      HttpWebRequest request = null;
      Stream reqstr = null;
      StreamWriter wrt = null;
      HttpWebResponse resp = null;
      StreamReader reader = null;
      try
      {
        request = (HttpWebRequest)WebRequest.Create(new Uri(EETXml.EETCfg.EETURL));
        request.Method = "POST";
        request.ContentType = "text/xml";
        // Milliseconds as set by ParametryPln: seconds times 1000, or 2000 when the value is unset
        // or invalid.
        request.Timeout = EETXml.EETCfg.EETTimeOutMl;

        reqstr = request.GetRequestStream();
        wrt = new StreamWriter(reqstr, Encoding.UTF8);
        wrt.Write(send);
        wrt.Close();

        resp = (HttpWebResponse)request.GetResponse();
        reader = new StreamReader(resp.GetResponseStream());
        data = reader.ReadToEnd();
      }
      catch (Exception e)
      {
        // Any failure becomes text starting with ERROR, which the checks below turn into code
        // 1026.
        data = "ERROR VYSTUP: " + e.Message;
        if (e is WebException we && we.Response != null) we.Response.Close();
      }
      finally
      {
        if (reqstr != null) reqstr.Close();
        if (resp != null) resp.Close();
        if (reader != null) reader.Close();
      }

      var resFIK = "";
      XDocument doc = null;
      if (string.IsNullOrEmpty(data))
      {
        errEET = "1025";
        errEETtext = "EET server nevrátil žádnou odpověď";
      }
      else
      {
        if (data.StartsWith("ERROR"))
        {
          errEET = "1026";
          errEETtext = data;
        }
        else
        {
          // A parse failure is swallowed, so doc stays null and leads to code 1027.
          try { doc = XDocument.Parse(data); } catch { }
          if (doc == null || doc.Descendants(EETXml.nsTrzba + "Odpoved").FirstOrDefault() == null)
          {
            errEET = "1027";
            errEETtext = "Chybná struktura odpovědi XML";
          }
        }
      }

      if (errEET == "0")
      {
        var odpoved = doc.Descendants(EETXml.nsTrzba + "Odpoved").FirstOrDefault();
        var chyba = odpoved.Element(EETXml.nsTrzba + "Chyba");
        if (chyba != null)
        {
          errEETtext = chyba.Value;
          // The server's kod attribute replaces errEET, and its value picks the result class
          // below.
          if (chyba.Attribute("kod") != null) errEET = chyba.Attribute("kod").Value;
        }
        else if (odpoved != null)
        {
          var potvrzeni = odpoved.Element(EETXml.nsTrzba + "Potvrzeni");
          if (potvrzeni.Attribute("fik") != null) resFIK = potvrzeni.Attribute("fik").Value;
        }
      }


      // Semicolons around the code prevent partial matches: "102" becomes ";102;", which is not
      // found. Codes -1 and 1025 to 1027 give RESULT=1 with the local codes. Any other nonzero
      // code gives RESULT=2. Success gives RESULT=0 with FIK and adds PKP only when Rz parses
      // above 1, so Rz "0" has no PKP line.
      if(";-1;1025;1026;1027;".Contains(";" + errEET + ";")) 
        return "RESULT=1" + Environment.NewLine + "ERREET=" + errEET + ";" + errEETtext + ";" + Environment.NewLine + "BKP=" + EETXml.EETDat.BKP + Environment.NewLine + "PKP=" + EETXml.EETDat.PKP;
      else if (errEET != "0")
        return "RESULT=2" + Environment.NewLine + "ERREET=" + errEET + ";" + errEETtext + ";";
      else
        return "RESULT=0" + Environment.NewLine + "ERREET=0;;" + Environment.NewLine + "BKP=" + EETXml.EETDat.BKP
             + (int.Parse(EETXml.EETDat.Rz) > 1 ? Environment.NewLine + "PKP=" + EETXml.EETDat.PKP : "") + Environment.NewLine + "FIK=" + resFIK;
    }

  }
}
