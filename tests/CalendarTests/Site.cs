using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalendarTests
{
    /// <summary>
    /// A served copy of the built example site with the tests' own data: example/start.sh on a
    /// free port of 127.0.0.1. A test class gives its data by deriving from it.
    /// </summary>
    public abstract class Site : IDisposable
    {
        private readonly Process server;
        private readonly string root;
        public string BaseUrl { get; }
        /// <summary>The served site folder (the module's files are under DesktopModules/LanraVexNews/Calendar/).</summary>
        public string SitePath => Path.Combine(root, "site");

        /// <summary>Today in the tests' portal (UTC), so dates can be written relative to it.</summary>
        public static DateTime Today => DateTime.UtcNow.Date;

        protected Site(string portalXml, string newsXml)
        {
            var example = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../example"));
            root = Path.Combine(Path.GetTempPath(), "calendar-site-" + Guid.NewGuid().ToString("N"));
            Copy(example, Path.Combine(root, "site"));
            File.WriteAllText(Path.Combine(root, "site/App_Data/Portal.xml"), portalXml);
            File.WriteAllText(Path.Combine(root, "site/App_Data/LanraVexNews.xml"), newsXml);
            int port = FreePort(), fcgi = FreePort();
            var psi = new ProcessStartInfo("bash", $"\"{example}/start.sh\" \"{root}/site\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.Environment["PORT"] = port.ToString();
            psi.Environment["FCGI_PORT"] = fcgi.ToString();
            psi.Environment["RUN_DIR"] = Path.Combine(root, "run");
            server = Process.Start(psi);
            server.OutputDataReceived += (s, e) => { };
            server.ErrorDataReceived += (s, e) => { };
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            BaseUrl = $"http://127.0.0.1:{port}/";
            for (var i = 0; i < 120; i++)
            {
                try { if (Get("Default.aspx?warmup=1").Result.Length > 0) return; }
                catch (Exception) { Thread.Sleep(1000); }
            }
            throw new InvalidOperationException("The site did not start: " + File.ReadAllText(Path.Combine(root, "run/mono.log")));
        }

        /// <summary>The page's HTML, as a visitor or, with user, as that user of the site data.</summary>
        public async Task<string> Get(string pathAndQuery, string user = null)
        {
            var response = await Send(new HttpRequestMessage(HttpMethod.Get, BaseUrl + pathAndQuery), user);
            return response;
        }

        public async Task<string> Send(HttpRequestMessage request, string user = null)
        {
            using var handler = new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(120) };
            if (user != null) request.Headers.Add("Cookie", "dnnuser=" + user);
            var response = await client.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();
            if (response.StatusCode != HttpStatusCode.OK) throw new HttpRequestException(response.StatusCode + ": " + body);
            return body;
        }

        /// <summary>The module's log of exceptions, empty when nothing went wrong.</summary>
        public string Log => File.Exists(Path.Combine(root, "site/App_Data/LanraVexNews.log")) ? File.ReadAllText(Path.Combine(root, "site/App_Data/LanraVexNews.log")) : "";

        public void Dispose()
        {
            try { Process.Start("pkill", $"-f {root}")?.WaitForExit(); } catch (Exception) { }
            try { if (!server.HasExited) server.Kill(true); } catch (Exception) { }
            try { Directory.Delete(root, true); } catch (Exception) { }
        }

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static void Copy(string from, string to)
        {
            foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(dir.Replace(from, to));
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
                File.Copy(file, file.Replace(from, to));
        }

        /// <summary>A portal (UTC) with an administrator "admin", a registered user "jane" and the given tabs.</summary>
        public static string Portal(string tabs) =>
            $@"<portal id=""0"" timeZone=""UTC"" defaultLanguage=""en-US"" administratorRole=""Administrators"">
  <locale code=""en-US"" />
  <user id=""1"" name=""admin"" roles=""Administrators"" />
  <user id=""2"" name=""jane"" roles=""Registered Users"" />
  {tabs}
  <tab id=""90"" name=""Details""><module id=""900"" title=""Event details"" definition=""CalendarEventDetails"" /><module id=""901"" title=""News"" definition=""News"" /></tab>
</portal>";

        /// <summary>The news records: a portal, categories Sport (1, css "sport") and Culture (2, css "culture"), and the given records.</summary>
        public static string News(string records) =>
            $@"<lanravexnews>
  <portal id=""0"" />
  <category id=""1"" name=""Sport"" css=""sport"" />
  <category id=""2"" name=""Culture"" css=""culture"" />
  <news module=""901"" portal=""0"" />
  {records}
</lanravexnews>";

        /// <summary>A date as the records write it (UTC).</summary>
        public static string D(DateTime d) => d.ToString("yyyy-MM-ddTHH:mm:ssZ");
    }
}
