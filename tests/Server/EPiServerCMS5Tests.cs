/*
 * Runs the shared plug-in site tests against the version 5 example site, plus one test that a save
 * name climbing out of the data folder leaves the file there untouched.
 */
using System.IO;
using Xunit;

namespace ProcessMap.Tests.Server
{
    public class Site5 : ExampleSite { public Site5() : base(5) { Start(); } }

    /// <summary>
    /// xUnit creates one Site5 for all classes in this collection and disposes it afterwards, which
    /// stops the site.
    /// </summary>
    [CollectionDefinition("Site5")]
    public class Site5Collection : ICollectionFixture<Site5> { }

    /// <summary>The EPiServer CMS 5 plug-in (005) in its example site (the tests in PlugInSiteTests).</summary>
    [Collection("Site5")]
    public class EPiServerCMS5Tests : PlugInSiteTests
    {
        public EPiServerCMS5Tests(Site5 site) : base(site) { }

        [Fact]
        public void Save_NameOutsideTheDataFolder_IsNeitherMovedNorStored()
        {
            File.WriteAllText(Data + "outside.xml", "<ProcessMap />");
            string html = Save(3, "temp__/../../outside.xml");
            Assert.Contains("Saved as version", html);
            Assert.Equal("order.xml| Order received In stock? Deliver Quality check", Stored(html));
            Assert.True(File.Exists(Data + "outside.xml"));
        }
    }
}
