using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace agilent_test.Tests
{
    // Drives the site that ./start.sh started: pages as a browser does, the service as the page scripts do.
    public class Browser
    {
        public static readonly Uri Site = new Uri("http://127.0.0.1:8080/");
        readonly HttpClient client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });
        public Uri Url;
        public string Html;

        public static Browser Login(string user, string pass)
        {
            return new Browser().Get("Default.aspx").Post("tbUsername", user, "tbPassword", pass, "btn_LogIn", "x");
        }

        public Browser Get(string path)
        {
            return Load(client.GetAsync(new Uri(Site, path)).Result);
        }

        // Posts the page's form with its __VIEWSTATE and __EVENTVALIDATION and the given control ids and values.
        public Browser Post(params string[] fields)
        {
            var form = Regex.Matches(Html, "name=\"(__\\w+)\" id=\"\\w+\" value=\"([^\"]*)\"").Cast<Match>()
                .ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
            for (int i = 0; i < fields.Length; i += 2)
                form[Name(fields[i])] = fields[i + 1];
            string action = WebUtility.HtmlDecode(Regex.Match(Html, "<form method=\"post\" action=\"([^\"]*)\"").Groups[1].Value);
            return Load(client.PostAsync(new Uri(Url, action), new FormUrlEncodedContent(form)).Result);
        }

        // the posted name of a control: on the admin pages the master's ids stand before it
        string Name(string id)
        {
            Match m = Regex.Match(Html, "name=\"([^\"]*\\$)?" + Regex.Escape(id) + "\"");
            return m.Success ? m.Groups[1].Value + id : id;
        }

        public string Nonce
        {
            get { return Regex.Match(Html, "nonce\" value=\"(\\d*)\"").Groups[1].Value; }
        }

        // the JSON list that a page hands to AngularJS in ng-init after the given name
        public JArray Init(string name)
        {
            return JArray.Parse(Regex.Match(WebUtility.HtmlDecode(Html), Regex.Escape(name) + "(\\[.*?\\])[;\"]").Groups[1].Value);
        }

        public JToken Service(string method, object args)
        {
            var content = new StringContent(JsonConvert.SerializeObject(args), Encoding.UTF8, "application/json");
            var response = client.PostAsync(new Uri(Site, "Services/ControllService1.asmx/" + method), content).Result;
            return JObject.Parse(response.Content.ReadAsStringAsync().Result)["d"];
        }

        Browser Load(HttpResponseMessage response)
        {
            Url = response.RequestMessage.RequestUri;
            Html = Encoding.UTF8.GetString(response.Content.ReadAsByteArrayAsync().Result);
            return this;
        }
    }

    // Installs the admin through admin/Install.aspx on the fresh database that ./start.sh made.
    public class SiteFixture
    {
        public const string Admin = "admin@lab.example", Password = "heslo";
        public readonly string FirstPage, AfterInstall;

        public SiteFixture()
        {
            Browser b = new Browser().Get("Default.aspx");
            FirstPage = b.Url.AbsolutePath;
            AfterInstall = b.Post("tb_name", Admin, "tb_pass", Password, "btn_add", "x").Html;
        }
    }
}
