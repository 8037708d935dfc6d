// Jobs that reach the world's internet endpoints (stubs/run): the route catalog updated from its two lists.
using System;
using System.IO;
using Xunit;

namespace VelsaFen.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, so this test never drives the
    /// window at the same time as another "MainForm" test.
    /// </summary>
    [Collection("MainForm")]
    public class WorldTests
    {
        [Fact]
        public void CatalogUpdateFromThePageTakesTheWorldsLists()
        {
            string stubs = Path.GetDirectoryName(Environment.GetEnvironmentVariable("STUBS_WORLD") ?? "");
            // The expected counts come from the two list files themselves; the flag selects
            // address validation (true) or domain validation (false).
            int domains = RouteCatalog.EntryCount(RouteCatalog.Validate(File.ReadAllText(Path.Combine(stubs, "catalog-ru-domains.json")), false));
            int addresses = RouteCatalog.EntryCount(RouteCatalog.Validate(File.ReadAllText(Path.Combine(stubs, "catalog-ru-addresses.json")), true));
            // Writing and reading back through Json turns whatever the page call returns into the
            // keyed form the asserts index.
            var catalog = Json.Read(Json.Write(MainFormTests.OnWindow(form => MainFormTests.Web(form, "catalogUpdate", null))));
            Assert.Equal(new[] { domains, addresses }, new[] { Convert.ToInt32(catalog["domains"]), Convert.ToInt32(catalog["addresses"]) });
            // Either result passes, so the test holds whether or not the catalog already had these
            // lists.
            Assert.Contains(Convert.ToString(catalog["result"]), new[] { "updated", "current" });
        }
    }
}
