/*
 * Posts the caller's text, with its timeout, to one fixed service URL through
 * eezrequest.EezRequest and returns that call's result.
 */
namespace App.EezWebService
{
  public class EezService
  {
    public static string Query(int parTimeOut, string parVstup)
    {
      string vURL = "http://eezws.example/EEZWs/EEZWs.aspx";
      return eezrequest.EezRequest(parTimeOut, parVstup, vURL);  
    }
  }
}
