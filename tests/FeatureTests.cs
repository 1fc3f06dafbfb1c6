/*
 * These tests drive the example site over HTTP, one feature each. A test first replaces the web
 * part's saved settings through Site.Personalize, then requests a page and checks its HTML, mostly
 * through Site.Tabs, which flattens each tab to "title: paragraph | paragraph". Every test in the
 * "site" collection shares one Site, and so one server and one personalization file. xUnit runs a
 * collection's tests one at a time, so each Personalize call overwrites whatever the previous test
 * left. A property that is not named keeps the value from the part's tag.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace TabsList.Tests
{
    /// <summary>One test a feature, each on the page that the start command serves.</summary>
    [Collection("site")]
    public class FeatureTests
    {
        private readonly Site site;

        public FeatureTests(Site site)
        {
            this.site = site;
        }

        [Fact]
        public void Tabs_ShowTheDocumentsGroupedAsJQueryUITabsWithTheListNameAsTitle()
        {
            // With no settings, the first request saves the trial's install date (see the licence
            // test). The page that is checked comes from a later request, made after that save.
            site.Personalize();
            site.Get();
            string page = site.Get();

            // The "&amp;" shows that item text reaches the page HTML-encoded. Items of one group
            // are joined by " | " through Site.Tabs.
            Assert.Equal(new[] { "Finance: Budget &amp; forecast", "Policy: Travel policy", "Report: Annual report 2025 | Quarterly report Q1" }, Site.Tabs(page));
            Assert.Contains("<h2>Documents</h2>", page);
            Assert.Contains("style=\"font-size: 11px;\"><span>Finance</span>", page);
            // The page must reference exactly three web resources, in the order of the three
            // WebResource attributes: stylesheet, jQuery, jQuery UI. Each href keeps "&amp;",
            // which is turned back into "&" before the resource is requested.
            string[] resources = Regex.Matches(page, "(?:href|src)=\"/(WebResource.axd[^\"]*)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
            Assert.Equal(3, resources.Length);
            Assert.Contains(".TabsListContent", site.Get(resources[0].Replace("&amp;", "&")));
            Assert.Contains("jQuery", site.Get(resources[1].Replace("&amp;", "&")));
            Assert.Contains("ui.tabs", site.Get(resources[2].Replace("&amp;", "&")));
            // Only a browser runs the scripts. ui-tabs-nav and role="tabpanel" come from jQuery
            // UI's tabs widget, so three panels prove that it ran once for each of the three
            // groups.
            string dom = site.Browse();
            Assert.Contains("ui-tabs-nav", dom);
            Assert.Equal(3, Regex.Matches(dom, "role=\"tabpanel\"").Count);
        }

        [Fact]
        public void ListChoice_AnUnknownListIsNamedAsNotFound()
        {
            // A list name that the web does not hold gives the message, with the name, in place of
            // the tabs.
            site.Personalize("ListName=Nowhere");
            string page = site.Get();

            Assert.Contains("The specified List could not be found!<br>&nbsp;<br>List Name: Nowhere", page);
            Assert.Empty(Site.Tabs(page));
        }

        [Fact]
        public void View_ShowsOnlyTheItemsThatTheViewSelects()
        {
            site.Personalize("ViewName=Reports");

            Assert.Equal(new[] { "Report: Annual report 2025 | Quarterly report Q1" }, Site.Tabs(site.Get()));
        }

        [Fact]
        public void Grouping_ByAFieldOrByATemplateOfFieldsByNameAndIndex()
        {
            // Grouping by Status alone gives two tabs: Done with one item, Open with two.
            site.Personalize("ListName=Tasks", "GroupField=Status", "ContentField=Title");
            Assert.Equal(new[] { "Done: Send invitations", "Open: Book venue | Order food" }, Site.Tabs(site.Get()));

            // A group template builds each item's tab title. [Row.Office] fetches a field by
            // title, [Row.3] by index into the list's fields (the fourth, here the person), and
            // [WebPart.Group] the GroupField value. Items whose filled template differs get their
            // own tab, so the two Open items now split into two tabs.
            site.Personalize("ListName=Tasks", "GroupField=Status", "ContentField=Title", "GroupTemplate=[Row.Office]/[Row.3] ([WebPart.Group])");
            Assert.Equal(new[] { "Bergen/Bo Berg (Done): Send invitations", "Oslo/Ann Lee (Open): Book venue", "Oslo/Bo Berg (Open): Order food" },
                Site.Tabs(site.Get()));
        }

        [Fact]
        public void Content_TemplateFillsFieldsUrlsAndGroupAndZeroesTableSpacing()
        {
            // [Row.0] is the first field by index. EditUrl and ViewUrl are the list's edit and
            // display forms with ?ID= and a URL-encoded Source pointing back to the page.
            // EditJavaScript is the edit URL wrapped in a javascript: navigation. A table in the
            // template gains cellpadding="0" and cellspacing="0".
            site.Personalize("ViewName=Reports", "ContentType=Template",
                "ContentTemplate=<table><tr><td>[Row.0]</td></tr></table><a href=\"[Row.EditUrl]\">[Row.Author]</a> <a href=\"[Row.ViewUrl]\">[WebPart.Group]</a> [Row.EditJavaScript]");
            string[] tabs = Site.Tabs(site.Get());

            Assert.Single(tabs);
            Assert.Contains("Report: <table cellpadding=\"0\" cellspacing=\"0\"><tr><td>Annual report 2025</td></tr></table>" +
                "<a href=\"/Shared Documents/Forms/EditForm.aspx?ID=1&Source=http%3a%2f%2f127.0.0.1%3a18090%2fDefault.aspx\">Ann Lee</a> " +
                "<a href=\"/Shared Documents/Forms/DispForm.aspx?ID=1&Source=http%3a%2f%2f127.0.0.1%3a18090%2fDefault.aspx\">Report</a> " +
                "javascript:window.location.href='/Shared Documents/Forms/EditForm.aspx?ID=1&Source=http%3a%2f%2f127.0.0.1%3a18090%2fDefault.aspx'; | ", tabs[0]);
        }

        [Fact]
        public void FieldValues_EachFieldTypeIsFormattedAndAnUnknownFieldIsNamed()
        {
            // Each placeholder checks one field type. A person gives its name, and a link gives
            // only the URL before ", ". Currency and dates come out in US style, so the server
            // must run under such a culture. A boolean gives Yes or No, rich text stays HTML, and
            // plain text is encoded (&lt;). [Row.4] fetches the Cost field by index. An unknown
            // field gives a span whose title attribute holds detail, followed by the message.
            site.Personalize("ListName=Tasks", "ViewName=Open tasks", "GroupField=Title", "ContentType=Template", "ContentTemplate=" +
                "[Row.Assigned To]|[Row.Link]|[Row.Days Left]|[Row.Cost]|[Row.Office]|[Row.Due Date]|[Row.Urgent]|[Row.Notes]|[Row.Comment]|[Row.4]|[Row.Nowhere]");
            string[] tabs = Site.Tabs(site.Get());

            Assert.Equal(2, tabs.Length);
            Assert.StartsWith("Book venue: Ann Lee|http://intranet.example/venue|7|$1,234.50|Oslo|12/20/2026|Yes|<b>Call</b> first|Seats &lt; 50|$1,234.50|<span title=\"", tabs[0]);
            Assert.EndsWith("\">The Field could not be found!</span>", tabs[0]);
            // The second item has no Comment, so its slot is empty.
            Assert.StartsWith("Order food: Bo Berg|http://intranet.example/food|5|$560.00|Oslo|12/18/2026|No|Vegetarian <u>too</u>||$560.00|", tabs[1]);
        }

        [Fact]
        public void Licence_TheTrialRunsFromTheSavedInstallDateAndExpiresAfter30Days()
        {
            // The first request stores today's date as the InstallDate property. A second request
            // must still show tabs and leave the stored date unchanged.
            site.Personalize();
            site.Get();
            string installed = Saved("InstallDate");
            Assert.Equal(DateTime.Now.Date, DateTime.Parse(installed, System.Globalization.CultureInfo.InvariantCulture).Date);
            Assert.NotEmpty(Site.Tabs(site.Get()));
            Assert.Equal(installed, Saved("InstallDate"));

            // An install date 32 days back is past the 30-day trial. The expiry message replaces
            // the tabs container.
            site.Personalize("InstallDate=" + DateTime.Now.AddDays(-32).ToString("yyyy-MM-dd"));
            string page = site.Get();
            Assert.Contains("<br />30 day Evaluation period has expired!", page);
            Assert.DoesNotContain("TabsContainer", page);
        }

        [Fact]
        public void Editor_SyncsReloadsForAnotherListSwitchesContentTypeAndSavesOnOK()
        {
            // ToolPaneView=2 opens the tool pane. The editor's controls are named ACEditor$ctl00,
            // ctl01 and so on: ctl00 is the list choice, which at first selects Documents.
            site.Personalize();
            site.Get();
            string pane = site.Get("Default.aspx?ToolPaneView=2");
            Assert.Contains("<h3>Tabs Connection</h3>", pane);
            Assert.Matches("<select name=\"ACEditor\\$ctl00\"[^>]*>\\s*<option selected=\"selected\" value=\"Documents\">", pane);
            Assert.Contains("<option selected=\"selected\" value=\"Category\">", pane);

            // Setting __EVENTTARGET to the list select imitates its auto-postback. The reloaded
            // pane offers Tasks' views and fields: Cost appears in two selects, and the Documents
            // view Reports is gone.
            pane = site.Post(pane, "ACEditor$ctl00=Tasks", "__EVENTTARGET=ACEditor$ctl00").Content.ReadAsStringAsync().Result;
            Assert.Contains("<option value=\"Open tasks\">", pane);
            Assert.Equal(2, Regex.Matches(pane, "<option [^>]*value=\"Cost\">").Count);
            Assert.DoesNotContain("value=\"Reports\"", pane);

            // Picking the second button of the ctl04 radio list switches the content type. The
            // ctl05 field select is replaced by the ctl06 template textarea.
            pane = site.Post(pane, "ACEditor$ctl04=1", "__EVENTTARGET=ACEditor$ctl04$1").Content.ReadAsStringAsync().Result;
            Assert.Contains("<textarea cols=\"20\" rows=\"2\" name=\"ACEditor$ctl06\"", pane);
            Assert.DoesNotContain("name=\"ACEditor$ctl05\"", pane);

            // OK applies the editors, marks the part dirty and redirects. The test client does not
            // follow redirects, so success shows here as 302 Found.
            var ok = site.Post(pane, "ACEditor$ctl01=Open tasks", "ACEditor$ctl02=Status", "ACEditor$ctl06=<i>[Row.Title]</i>: [Row.Cost]", "ToolPaneOK=OK");
            Assert.True(ok.StatusCode == HttpStatusCode.Found, ok.Content.ReadAsStringAsync().Result);
            Assert.Equal(new[] { "Open: <i>Book venue</i>: $1,234.50 | <i>Order food</i>: $560.00" }, Site.Tabs(site.Get()));
        }

        [Fact]
        public void Errors_AnExceptionWhileBuildingShowsItsMessageInPlaceOfTheWebPart()
        {
            // A copy of Default.aspx whose head lacks runat="server" leaves Page.Header null. The
            // resulting NullReferenceException's message must show in place of the web part. The
            // finally block deletes the copy even when an assertion fails.
            string page = Path.Combine(Site.Dir, "NoHead.aspx");
            File.WriteAllText(page, File.ReadAllText(Path.Combine(Site.Dir, "Default.aspx")).Replace("<head runat=\"server\">", "<head>"));
            try
            {
                site.Personalize();
                string html = site.Get("NoHead.aspx");
                Assert.Contains("Object reference not set to an instance of an object", html);
                Assert.DoesNotContain("TabsContainer", html);
            }
            finally
            {
                File.Delete(page);
            }
        }

        /// <summary>
        /// Reads one saved property from the personalization file. Single throws if the property is
        /// missing or appears twice.
        /// </summary>
        private static string Saved(string property)
        {
            return XElement.Load(Site.PersonalizationFile).Descendants("Property").Single(p => (string)p.Attribute("Name") == property).Value;
        }
    }
}
