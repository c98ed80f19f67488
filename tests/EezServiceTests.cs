using System.Net;
using System.Xml.Linq;
using App.EezWebService;
using Xunit;

namespace Tests
{
  public class EezServiceTests
  {
    [Fact]
    public void QueryThroughStandInCarriesQueryBack()
    {
      // As http_proxy does for the fixed address.
      WebRequest.DefaultWebProxy = new WebProxy(StandIn.Url("/"));
      // Czech diacritics check that the query survives UTF-8 in both directions.
      var dotaz = "<Dotaz>Příliš žluťoučký kůň</Dotaz>";

      Assert.Equal(dotaz, XElement.Parse(EezService.Query(2, dotaz)).Value);
    }

    [Fact]
    public void UnreachableEndpointGivesErrorText()
    {
      WebRequest.DefaultWebProxy = null;

      Assert.StartsWith("ERROR VYSTUP:", EezService.Query(2, "<Dotaz/>"));
    }
  }
}
