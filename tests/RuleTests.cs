/*
 * These tests cover the rules and error paths that the features rest on, against the same shared
 * site as FeatureTests. Each test sets its properties and checks one page.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace TabsList.Tests
{
    /// <summary>The rules and error paths that the features rest on.</summary>
    [Collection("site")]
    public class RuleTests
    {
        private readonly Site site;

        public RuleTests(Site site)
        {
            this.site = site;
        }

        [Fact]
        public void Style_TitleFontSizeAndBoldStyleTheTabsAndExistingJQueryIsNotIncludedAgain()
        {
            // JQueryAvailable=True leaves out the bundled jQuery, so only the jQuery UI script
            // remains. The stylesheet link stays.
            site.Personalize("TitleFontSize=14", "TitleBold=True", "JQueryAvailable=True");
            string page = site.Get();

            Assert.Contains("style=\"font-size: 14px;\"><span><b>Finance</b></span>", page);
            Assert.Single(Regex.Matches(page, "<script src=\"/WebResource.axd"));
            Assert.Contains("<link rel=\"stylesheet\" type=\"text/css\" href=\"/WebResource.axd", page);
        }

        [Theory]
        [InlineData("WRONG-KEY", "<br />Invalid License Key")]
        [InlineData("AEMC-2-one", "<br />License Key Error")]
        public void Licence_AKeyThatDoesNotPassShowsItsErrorInPlaceOfTheTabs(string key, string error)
        {
            // Both a malformed key and one that fails its check replace the tabs with their own
            // error.
            site.Personalize("LicenseKey=" + key);
            string page = site.Get();

            Assert.Contains(error, page);
            Assert.DoesNotContain("TabsContainer", page);
        }

        [Fact]
        public void Template_ATableKeepsItsOwnSpacingAndGetsTheMissingOneWhateverItsCase()
        {
            // The uppercase TABLE keeps its own cellspacing="4" and gains only the missing
            // cellpadding="0".
            site.Personalize("ViewName=Reports", "ContentType=Template", "ContentTemplate=<TABLE cellspacing=\"4\"><tr><td>[Row.Title]</td></tr></TABLE>");

            Assert.StartsWith("Report: <TABLE cellpadding=\"0\" cellspacing=\"4\"><tr><td>Annual report 2025</td></tr></TABLE> | ", Site.Tabs(site.Get())[0]);
        }
    }
}
