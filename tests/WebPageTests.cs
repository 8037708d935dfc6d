// The web window's files: every resource the start asks WebBootstrap for is embedded, and so is
// every file the page itself loads from app.velsafen.local.
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace VelsaFen.Tests
{
    public class WebPageTests
    {
        [Fact]
        public void StartResourcesAndPageFilesAreServed()
        {
            foreach (string name in new[] { "index.html", "app.ico", "WebView2Loader.dll", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll" })
                Assert.NotEmpty(WebBootstrap.Bytes(name));
            string page = Encoding.UTF8.GetString(WebBootstrap.Bytes("index.html"));
            string[] files = Regex.Matches(page, "(?:src|href)=\"([^\"]+)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
            Assert.Contains("app.js", files);
            foreach (string file in files) Assert.NotEmpty(WebBootstrap.Bytes(file));
        }
    }
}
