/*
 * Starts the example site once for every test in the "site" collection and stops it afterwards.
 * The constructor runs the site's start script through bash and polls Default.aspx until it
 * answers. Dispose kills the server and puts back the personalization file as it was before the
 * tests ran. In between, tests use the helpers: Personalize writes the web part's saved settings,
 * Get and Post talk to the server the way a browser's form would, Browse dumps the DOM after
 * headless Chromium runs the scripts, and Tabs turns a page into comparable strings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Xml.Linq;
using Xunit;

namespace TabsList.Tests
{
    [CollectionDefinition("site")]
    public class SiteCollection : ICollectionFixture<Site> { }

    /// <summary>The example site, served by the README's start command while the tests run.</summary>
    public sealed class Site : IDisposable
    {
        public const string Root = "http://127.0.0.1:18090/";
        public static readonly string Dir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../site"));
        public static readonly string PersonalizationFile = Path.Combine(Dir, "App_Data", "Personalization.xml");
        /// <summary>
        /// Read when the fixture is created, so Dispose can restore it. Null means there was no
        /// file, and Dispose then deletes the one the tests wrote.
        /// </summary>
        private readonly string usersFile = File.Exists(PersonalizationFile) ? File.ReadAllText(PersonalizationFile) : null;
        private readonly Process server;
        /// <summary>
        /// Redirects are not followed, so a test can see the 302 that the tool pane's OK returns.
        /// </summary>
        public readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(2) };

        public Site()
        {
            server = Process.Start(new ProcessStartInfo("bash", "\"" + Path.Combine(Dir, "start") + "\" 18090") { UseShellExecute = false });
            // While nothing listens yet, GetAsync throws AggregateException. That is retried once
            // a second, and the 122nd failure (i = 121) is rethrown.
            for (int i = 0; ; i++)
            {
                try
                {
                    if (Http.GetAsync(Root + "Default.aspx").Result.IsSuccessStatusCode)
                        return;
                }
                catch (AggregateException) { if (i > 120) throw; }
                Thread.Sleep(1000);
            }
        }

        public void Dispose()
        {
            // Signals the bash process that runs the start script, then waits for it to end.
            Process.Start("kill", server.Id.ToString()).WaitForExit();
            server.WaitForExit();
            if (usersFile == null)
                File.Delete(PersonalizationFile);
            else
                File.WriteAllText(PersonalizationFile, usersFile);
        }

        /// <summary>Replaces the web part's saved settings with the given "Property=value" pairs.</summary>
        public void Personalize(params string[] settings)
        {
            // Writes one Part with ID "Tabs", replacing every earlier setting. The name runs up to
            // the first '=' and the value is all after it, so "ContentTemplate=<a href=\"x\">"
            // keeps its later '='. No arguments leave an empty Part.
            new XElement("Personalization", new XElement("Part", new XAttribute("ID", "Tabs"), settings.Select(s =>
                new XElement("Property", new XAttribute("Name", s.Substring(0, s.IndexOf('='))), s.Substring(s.IndexOf('=') + 1)))))
                .Save(PersonalizationFile);
        }

        public string Get(string path = "Default.aspx")
        {
            HttpResponseMessage response = Http.GetAsync(Root + path).Result;
            // Anything but a success, such as a 302 or an error page, fails with the path and
            // status.
            Assert.True(response.IsSuccessStatusCode, path + ": " + response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>Posts the page's form as a browser would, with the given "name=value" changes.</summary>
        public HttpResponseMessage Post(string page, params string[] changes)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            // Submit buttons and unchecked radio buttons are skipped, so only a checked radio is
            // sent. The button that was clicked has to come in changes, as "ToolPaneOK=OK" does.
            foreach (Match input in Regex.Matches(page, "<input [^>]*>"))
                if (!Regex.IsMatch(input.Value, "type=\"(submit|radio)\"") || input.Value.Contains("checked="))
                    form[Attribute(input.Value, "name")] = Attribute(input.Value, "value");
            foreach (Match select in Regex.Matches(page, "<select name=\"([^\"]*)\".*?</select>", RegexOptions.Singleline))
            {
                Match selected = Regex.Match(select.Value, "<option selected=[^>]*>");
                // A select sends its selected option, or its first option when none is marked, as
                // a browser would.
                form[select.Groups[1].Value] = Attribute((selected.Success ? selected : Regex.Match(select.Value, "<option [^>]*>")).Value, "value");
            }
            foreach (Match text in Regex.Matches(page, "<textarea [^>]*name=\"([^\"]*)\"[^>]*>\n?(.*?)</textarea>", RegexOptions.Singleline))
                form[text.Groups[1].Value] = HttpUtility.HtmlDecode(text.Groups[2].Value);
            // Changes are applied last, so they override any field read from the page.
            foreach (string change in changes)
                form[change.Substring(0, change.IndexOf('='))] = change.Substring(change.IndexOf('=') + 1);
            string action = HttpUtility.HtmlDecode(Attribute(Regex.Match(page, "<form [^>]*>").Value, "action"));
            return Http.PostAsync(Root + action, new FormUrlEncodedContent(form)).Result;
        }

        private static string Attribute(string tag, string name)
        {
            // A missing attribute gives "", because a failed match's group value is empty.
            return HttpUtility.HtmlDecode(Regex.Match(tag, "\\s" + name + "=\"([^\"]*)\"").Groups[1].Value);
        }

        /// <summary>The page as headless Chromium leaves it once its scripts have run.</summary>
        public string Browse(string path = "Default.aspx")
        {
            // A new profile folder for each run, deleted afterwards, so runs share no state. The
            // virtual time budget gives the page's scripts time to run before the DOM is dumped.
            string profile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            ProcessStartInfo start = new ProcessStartInfo("chromium", "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run " +
                "--disable-background-networking --disable-component-update --disable-sync --virtual-time-budget=5000 " +
                "--user-data-dir=" + profile + " --dump-dom " + Root + path) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process chromium = Process.Start(start))
            {
                // Stderr is read asynchronously so that a full error pipe cannot stall Chromium
                // while stdout is read to the end.
                chromium.BeginErrorReadLine();
                string dom = chromium.StandardOutput.ReadToEnd();
                chromium.WaitForExit();
                Directory.Delete(profile, true);
                return dom;
            }
        }

        /// <summary>Each tab of the web part as "title: paragraph | paragraph".</summary>
        public static string[] Tabs(string page)
        {
            // Titles come from the tab links and panels from the TabsListContent divs, matched in
            // page order. Zip pairs them by position and stops at the shorter sequence. A panel's
            // TabsListP paragraphs are joined with " | ".
            IEnumerable<string> titles = Regex.Matches(page, "<span>(.*?)</span></a></li>", RegexOptions.Singleline).Cast<Match>()
                .Select(m => m.Groups[1].Value.Trim());
            IEnumerable<string> panels = Regex.Matches(page, "class=\"TabsListContent\">(.*?)</div>", RegexOptions.Singleline).Cast<Match>()
                .Select(m => string.Join(" | ", Regex.Matches(m.Groups[1].Value, "<p class=\"TabsListP\">(.*?)</p>", RegexOptions.Singleline)
                    .Cast<Match>().Select(p => p.Groups[1].Value)));
            return titles.Zip(panels, (title, panel) => title + ": " + panel).ToArray();
        }
    }
}
