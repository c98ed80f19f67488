/*
 * Sends a string as a UTF-8 text/xml POST body to a URL and returns the whole response body as a
 * string. On any exception it returns "ERROR VYSTUP: " followed by the exception message instead
 * of throwing, so callers must inspect the returned text.
 */
using System;
using System.Text;
using System.Net;
using System.IO;

namespace App.EezWebService
{
  public class eezrequest
  {
    public static string EezRequest(int parTimeOut, string parVstup, string parUrl)
    {
      string vOutXML = "";

      // The timeout is in seconds; zero or negative falls back to 2 seconds, so 5 becomes 5000 ms.
      if (!(parTimeOut > 0))
        parTimeOut = 2;


      //Vytvoreni requestu
      HttpWebRequest vWebRequest = null;
      Stream vStream = null;
      StreamWriter vStreamWriter = null;

      //Promenne pro odpoved
      HttpWebResponse vHttpWebResponse = null;
      StreamReader vResponseStreamReader = null;

      try
      {
        //Sestavení requestu
        vWebRequest = (HttpWebRequest)WebRequest.Create(new Uri(parUrl));
        vWebRequest.Method = "POST";
        vWebRequest.ContentType = "text/xml";
        vWebRequest.Timeout = parTimeOut * 1000;

        vStream = vWebRequest.GetRequestStream();
        vStreamWriter = new StreamWriter(vStream, Encoding.UTF8);
        vStreamWriter.Write(parVstup);
        // Closing the writer flushes the body into the request stream before GetResponse sends the
        // request.
        vStreamWriter.Close();

        // Get the response.
        vHttpWebResponse = (HttpWebResponse)vWebRequest.GetResponse();

        vResponseStreamReader = new StreamReader(vHttpWebResponse.GetResponseStream());
        vOutXML = vResponseStreamReader.ReadToEnd();
      }

      catch (Exception ex)
      {
        vOutXML = "ERROR VYSTUP: " + ex.Message;
        // Closing a response carried by the exception releases its connection.
        if (ex is WebException vWebEx && vWebEx.Response != null)
          vWebEx.Response.Close();
      }

      finally
      {
        if (vStream != null)
          vStream.Close();
        if (vHttpWebResponse != null)
          vHttpWebResponse.Close();
        if (vResponseStreamReader != null)
          vResponseStreamReader.Close();
      }


      return vOutXML;
    }

  }
}
