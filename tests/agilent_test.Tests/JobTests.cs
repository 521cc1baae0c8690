/*
 * Runs each job against the live site over HTTP through Browser. Every test in the class shares
 * one SiteFixture, which installs the admin before the first test. The helpers build state the way
 * a user would: they log the admin in, create users with random names, add lab slots on
 * add_lab.aspx and book them on user_to_lab.aspx. Measurements are sent to the Start service as
 * JSON item trees built by Loop, Text and delay objects. Only SetHeartBeatTime bypasses the site
 * and writes to the database, so the one-minute occupancy rule can be tested without waiting.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace agilent_test.Tests
{
    // One test a job of JOBS.md against the started site, then the rules the jobs rest on.
    public class JobTests : IClassFixture<SiteFixture>
    {
        /// <summary>
        /// The VISA resource that every measurement addresses. Job07 expects it twice: under the
        /// name Zdroj from the devices file, and again as found on the VISA bus. Written values are
        /// read back, so "VOLT 2; VOLT?" answers "2".
        /// </summary>
        const string Instrument = "GPIB0::22::INSTR";
        readonly SiteFixture site;

        /// <summary>
        /// xUnit builds the fixture once for the class and hands the same instance to every test,
        /// so the install in its constructor happens only once.
        /// </summary>
        public JobTests(SiteFixture site)
        {
            this.site = site;
        }

        /// <summary>
        /// Each call creates a new Browser with its own cookie container. Each call is therefore a
        /// separate session with its own nonce.
        /// </summary>
        static Browser Admin()
        {
            return Browser.Login(SiteFixture.Admin, SiteFixture.Password);
        }

        static string NewName()
        {
            // Eight hex digits of a new GUID keep names unique even when the tests are run again
            // on the same database.
            return "u" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@lab.example";
        }

        static string NewUser(int role)
        {
            string name = NewName();
            // The role goes in as the dropdown value. Role 1 users cannot enter the admin section
            // and role 2 users can (Job08).
            Admin().Get("admin/add_user.aspx").Post("tb_name", name, "tb_pass", "pw", "ddl_role", role.ToString(), "btn_add", "x");
            return name;
        }

        // add_lab.aspx: count slots of the given minutes from start; returns the user_to_lab page
        static Browser AddLabs(DateTime start, int minutes, int count)
        {
            // The hidden field takes a local time such as 2042-01-01T08:00. After btn_next, the
            // returned page lists the created slots in ng-init under "labs =".
            return Admin().Get("admin/add_lab.aspx").Post("hf_startTime", start.ToString("yyyy-MM-ddTHH:mm"),
                "ddl_time", minutes.ToString(), "tb_count", count.ToString(), "btn_next", "x");
        }

        // user_to_lab.aspx: one user a slot, a name that is not yet a user becomes a new user; mail on
        static Browser Book(Browser page, params string[] users)
        {
            // users must have at least as many names as there are slots, or users[i] throws. A
            // known name is booked by its Key/Value pair. An unknown name gets the placeholder Key
            // 0 with an empty Value, and newUser/newPass create it with the password pw.
            JArray labs = page.Init("labs ="), known = page.Init("users=");
            for (int i = 0; i < labs.Count; i++)
            {
                labs[i]["user"] = known.FirstOrDefault(u => (string)u["Value"] == users[i]) ?? JObject.FromObject(new { Key = 0, Value = "" });
                labs[i]["newUser"] = users[i];
                labs[i]["newPass"] = "pw";
            }
            // dataLab carries the edited slot list as compact JSON. The value "on" ticks the
            // sendMail checkbox.
            return page.Post("dataLab", labs.ToString(Formatting.None), "sendMail", "on", "btn_next", "x");
        }

        static JArray Run(Browser b, params object[] items)
        {
            // The item tree travels as a JSON string inside the JSON body. The service's "d"
            // result is again a JSON string, which is parsed into the same items with their output
            // filled in.
            return JArray.Parse((string)b.Service("Start", new { data = JsonConvert.SerializeObject(items), nonce = b.Nonce }));
        }

        static object Loop(string name, int start, int stop, params object[] childs)
        {
            // The anonymous property names become the JSON keys the service reads. step is fixed
            // at 1, so Loop("v", 1, 3, …) runs v = 1, 2, 3.
            return new { type = "loop", variableName = name, start, stop, step = 1, childs };
        }

        static object Text(string device, string input)
        {
            return new { type = "text", device, input };
        }

        static void SetHeartBeatTime(DateTime time)
        {
            // The connection goes straight to the site's SQL Server database rather than through
            // the site.
            using (var c = new SqlConnection("Data Source=127.0.0.1,14330;Initial Catalog=agilent_test;User ID=agilent;Password=agilent"))
            {
                c.Open();
                var cmd = new SqlCommand("UPDATE Utils SET OptionValue = @Time WHERE OptionName = 'HeartBeatTime'", c);
                // The time is stored as text in the current culture's format, so the site must
                // parse it in the same culture.
                cmd.Parameters.AddWithValue("@Time", Convert.ToString(time));
                cmd.ExecuteNonQuery();
            }
        }

        static bool Occupied(string user)
        {
            // The Browser is not logged in. The front page shows the login form only while the lab
            // is free.
            string html = new Browser().Get("Default.aspx").Html;
            // Checks that "měří: user" appears exactly when the login form is missing, so both
            // signs of occupancy agree.
            Assert.Equal(!html.Contains("tbUsername"), html.Contains("měří: " + user));
            return !html.Contains("tbUsername");
        }

        // grid row index of each id in Cells[1]
        static int RowOf(Browser b, int id)
        {
            // Finds the GridView's postback argument "Delete$n" in the cell just before the id
            // cell, where &#39; is the encoded apostrophe. An id missing from the grid leaves the
            // group empty, and int.Parse throws.
            return int.Parse(Regex.Match(b.Html, "Delete\\$(\\d+)&#39;\\)\">Delete</a></td><td>" + id + "</td>").Groups[1].Value);
        }

        [Fact]
        public void Job01_FirstRunInstall_CreatesAdminOnce()
        {
            // Before the admin exists, the fixture's first request to Default.aspx was redirected
            // to the install page. Once installed, the install page redirects to Default.aspx, so
            // it cannot run twice.
            Assert.Equal("/admin/Install.aspx", site.FirstPage);
            Assert.Contains("tbUsername", site.AfterInstall);
            Assert.Equal("/Default.aspx", new Browser().Get("admin/Install.aspx").Url.AbsolutePath);
        }

        [Fact]
        public void Job02_LogIn_ChecksPasswordAndShowsNextLab()
        {
            Assert.Contains("Přihlašovací údaje jsou špatné.", Browser.Login(SiteFixture.Admin, "spatne").Html);
            // A slot five minutes ahead, booked for the admin, must appear as the next lab on the
            // anonymous front page.
            Book(AddLabs(DateTime.Now.AddMinutes(5), 30, 1), SiteFixture.Admin);
            Assert.Matches("Příští cvičení: .+ - .+ - " + SiteFixture.Admin, new Browser().Get("Default.aspx").Html);
            Browser b = Admin();
            Assert.Equal("/Controll.aspx", b.Url.AbsolutePath);
            Assert.Matches("^\\d+$", b.Nonce);
        }

        [Fact]
        public void Job03_LabOccupied_ShowsWhoMeasuresForOneMinute()
        {
            string user = NewUser(2);
            Browser b = Browser.Login(user, "pw");
            // The heartbeat marks the lab as occupied by this user. While it is fresh, even the
            // admin's login does not reach Controll.aspx.
            Assert.True((bool)b.Service("heartBeat", new { user, nonce = b.Nonce }));
            Assert.True(Occupied(user));
            Assert.DoesNotContain("Controll", Browser.Login(SiteFixture.Admin, SiteFixture.Password).Url.AbsolutePath);
            // 50 seconds old still counts as occupied and 70 seconds old does not. Leaving the
            // heartbeat 70 seconds old frees the lab for the tests after this one.
            SetHeartBeatTime(DateTime.Now.AddSeconds(-50));
            Assert.True(Occupied(user));
            SetHeartBeatTime(DateTime.Now.AddSeconds(-70));
            Assert.False(Occupied(user));
        }

        [Fact]
        public void Job04_RunMeasurement_LoopReplacesVariableAndReportsErrors()
        {
            Browser b = Admin();
            // In a loop's output table, head["0"] names the variable and each row is keyed by the
            // loop value. For example, v = 2 sends "VOLT 2; VOLT?" and its Output is "2".
            JToken output = Run(b, Loop("v", 1, 3, Text(Instrument, "VOLT %v%; VOLT?")))[0]["childs"][0]["output"];
            Assert.Equal("v", (string)output["head"]["0"]);
            foreach (string v in new[] { "1", "2", "3" })
                Assert.Equal(v, (string)output[v]["Output"]);
            // Two queries in one message come back as one answer joined by ';'. The table's first
            // row and first column hold it.
            Assert.Equal("2;1.5", (string)Run(b, Text(Instrument, "VOLT 2; CURR 1.5; VOLT?; CURR?"))[0]["output"]["0"]["0"]);
            Assert.Equal("Chyba: nebyl zvolen přístroj", (string)Run(b, Text("", "VOLT?"))[0]["output"]["0"]["0"]);
            // A nonce altered by a leading 1 gets the refusal text instead of a result.
            Assert.Equal("Chybný přístup!", (string)b.Service("Start", new { data = "[]", nonce = "1" + b.Nonce }));
        }

        [Fact]
        public async Task Job05_FollowAndCancel_StopsTheRestOfTheRun()
        {
            Browser b = Admin();
            // 40 passes with a 100 ms delay each take at least 4 seconds, which leaves time to
            // poll and cancel while the run is still going.
            var run = Task.Run(() => Run(b, Loop("v", 1, 40, Text(Instrument, "VOLT %v%"), new { type = "delay", delay = 100 })));
            string actual = "";
            // Polls up to 50 times, 100 ms apart, until the current command shows %v% replaced by
            // a number.
            for (int i = 0; i < 50 && !Regex.IsMatch(actual, "^VOLT \\d+$"); i++, Thread.Sleep(100))
                actual = (string)b.Service("getActualCommand", new { nonce = b.Nonce });
            Assert.Matches("^VOLT \\d+$", actual);
            Assert.True((bool)b.Service("Cancel", new { nonce = b.Nonce }));
            // One key of the output table is head, so the row count is one less than its keys. A
            // cancel in mid-run leaves between 1 and 39 rows.
            int rows = ((JObject)(await run)[0]["childs"][0]["output"]).Count - 1;
            Assert.InRange(rows, 1, 39);
        }

        [Fact]
        public void Job06_HeartBeat_NeedsTheNonce()
        {
            string user = NewUser(2);
            Browser b = Browser.Login(user, "pw");
            // A wrong nonce gets false and leaves the lab free.
            Assert.False((bool)b.Service("heartBeat", new { user, nonce = "1" + b.Nonce }));
            Assert.False(Occupied(user));
            Assert.True((bool)b.Service("heartBeat", new { user, nonce = b.Nonce }));
            Assert.True(Occupied(user));
            // Logging out clears this heartbeat so that later logins can still reach
            // Controll.aspx.
            b.Post("btn_logout", "x");
        }

        [Fact]
        public void Job07_ListInstruments_FromDevicesFileAndVisaBus()
        {
            // The devices list is the Key/Value list the admin's Controll page hands to ng-init.
            // The bus entry's Key contains the resource name, and its Value is the resource name
            // itself.
            JArray devices = Admin().Init("devices =");
            Assert.Contains(devices, d => (string)d["Key"] == Instrument && (string)d["Value"] == "Zdroj");
            Assert.Contains(devices, d => (string)d["Value"] == Instrument && ((string)d["Key"]).Contains(Instrument));
        }

        [Fact]
        public void Job08_AdminSection_NeedsRoleTwo()
        {
            // A role 1 user who presses users_controll gets the refusal. A role 2 user lands on
            // the admin index.
            Browser user = Browser.Login(NewUser(1), "pw").Post("users_controll", "x");
            Assert.Contains("Do této sekce nemáte povolený přístup!", user.Html);
            Assert.Equal("/admin/index.aspx", Browser.Login(NewUser(2), "pw").Post("users_controll", "x").Url.AbsolutePath);
        }

        [Fact]
        public void Job09_LogOut_ClearsHeartbeatAndSession()
        {
            string user = NewUser(2);
            Browser b = Browser.Login(user, "pw");
            b.Service("heartBeat", new { user, nonce = b.Nonce });
            Assert.Contains("tbUsername", b.Post("btn_logout", "x").Html);
            Assert.False(Occupied(user));
            // After logout the session is gone, so Controll.aspx sends the browser back to
            // Default.aspx.
            Assert.Equal("/Default.aspx", b.Get("Controll.aspx").Url.AbsolutePath);
        }

        [Fact]
        public void Job10_ListLabs_ShowsLabsWithTheirUsers()
        {
            string user = NewUser(1);
            int id = (int)AddLabs(new DateTime(2041, 1, 1, 10, 0, 0), 60, 1).Init("labs =")[0]["MereniID"];
            JArray labs = Admin().Get("admin/index.aspx").Init("labs =");
            // A slot that has not been booked lists its user Value as null, not as an empty
            // string.
            Assert.Contains(labs, l => (int)l["MereniID"] == id && (DateTime)l["startTime"] == new DateTime(2041, 1, 1, 10, 0, 0) && (string)l["user"]["Value"] == null);
            Book(AddLabs(new DateTime(2041, 1, 2, 10, 0, 0), 60, 1), user);
            Assert.Contains(Admin().Get("admin/index.aspx").Init("labs ="), l => (string)l["user"]["Value"] == user);
        }

        [Fact]
        public void Job11_AddLabs_ConsecutiveSlotsAndOverlapReported()
        {
            Browser page = AddLabs(new DateTime(2042, 1, 1, 8, 0, 0), 30, 3);
            // Each slot ends one minute before the next one starts: 08:00 plus 30 minutes gives
            // 08:29.
            Assert.Equal(new[] { "08:00-08:29", "08:30-08:59", "09:00-09:29" },
                page.Init("labs =").Select(l => ((DateTime)l["startTime"]).ToString("HH:mm") + "-" + ((DateTime)l["endTime"]).ToString("HH:mm")));
            // 09:00 falls inside the third slot, so nothing is added and the list comes back
            // empty.
            page = AddLabs(new DateTime(2042, 1, 1, 9, 0, 0), 30, 1);
            Assert.Contains("Čas je již obsazen jiným cvičením!", page.Html);
            Assert.Empty(page.Init("labs ="));
            // A role 1 user's post stays on add_lab.aspx instead of moving on to user_to_lab.
            page = Browser.Login(NewUser(1), "pw").Get("admin/add_lab.aspx").Post("hf_startTime", "2042-01-02T08:00", "ddl_time", "30", "tb_count", "1", "btn_next", "x");
            Assert.Equal("/admin/add_lab.aspx", page.Url.AbsolutePath);
        }

        [Fact]
        public void Job12_16_BookUsers_EverySlotBookedAndMailedWithoutSmtpServer()
        {
            string first = NewUser(1), second = NewUser(1), created = NewName();
            Browser index = Book(AddLabs(new DateTime(2043, 1, 1, 8, 0, 0), 60, 3), first, created, second);
            // Booking leads to the admin index, whose dataLab id carries the master page's
            // prefixes.
            Assert.Contains("ctl00_content_dataLab", index.Html);
            JArray labs = Admin().Get("admin/index.aspx").Init("labs =");
            foreach (string user in new[] { first, created, second })
                Assert.Contains(labs, l => (string)l["user"]["Value"] == user && ((DateTime)l["startTime"]).Year == 2043);
            // The name that was not a user before booking was created with the password pw and can
            // log in.
            Assert.Equal("/Controll.aspx", Browser.Login(created, "pw").Url.AbsolutePath);
        }

        [Fact]
        public void Job13_LabsGrid_DeleteRemovesTheRowsLab()
        {
            JArray added = AddLabs(new DateTime(2044, 1, 1, 8, 0, 0), 30, 2).Init("labs =");
            int keep = (int)added[0]["MereniID"], delete = (int)added[1]["MereniID"];
            Browser b = Browser.Login(NewUser(1), "pw").Get("admin/show_labs.aspx");
            // __EVENTTARGET is the grid's posted name with the master's prefixes. The role 1
            // user's delete leaves the row in place.
            b.Post("__EVENTTARGET", "ctl00$content$gv_labs", "__EVENTARGUMENT", "Delete$" + RowOf(b, delete));
            Assert.Contains("<td>" + delete + "</td>", b.Html);
            b = Admin().Get("admin/show_labs.aspx");
            b.Post("__EVENTTARGET", "ctl00$content$gv_labs", "__EVENTARGUMENT", "Delete$" + RowOf(b, delete));
            Assert.DoesNotContain("<td>" + delete + "</td>", b.Html);
            Assert.Contains("<td>" + keep + "</td>", b.Get("admin/show_labs.aspx").Html);
            Assert.DoesNotContain(Admin().Get("admin/index.aspx").Init("labs ="), l => (int)l["MereniID"] == delete);
        }

        [Fact]
        public void Job14_UsersGrid_DeleteRemovesTheRowsUser()
        {
            string keep = NewUser(1), delete = NewUser(1);
            Browser b = Browser.Login(keep, "pw").Get("admin/show_users.aspx");
            // The user's id is read from the cell just before their name.
            int id = int.Parse(Regex.Match(b.Html, "<td>(\\d+)</td><td>" + Regex.Escape(delete) + "</td>").Groups[1].Value);
            b.Post("__EVENTTARGET", "ctl00$content$gv_users", "__EVENTARGUMENT", "Delete$" + RowOf(b, id));
            Assert.Contains(delete, b.Html);
            b = Admin().Get("admin/show_users.aspx");
            b.Post("__EVENTTARGET", "ctl00$content$gv_users", "__EVENTARGUMENT", "Delete$" + RowOf(b, id));
            Assert.DoesNotContain(delete, b.Html);
            Assert.Contains(keep, b.Get("admin/show_users.aspx").Html);
            // The grid page's create button leads to add_user.aspx.
            Assert.Equal("/admin/add_user.aspx", b.Post("btn_CreateUser", "x").Url.AbsolutePath);
        }

        [Fact]
        public void Job15_AddUser_CreatesOnceAndKeepsATakenName()
        {
            string name = NewName();
            Browser b = Admin().Get("admin/add_user.aspx").Post("tb_name", name, "tb_pass", "pw", "ddl_role", "2", "btn_add", "x");
            // After a successful add, the form no longer shows the name.
            Assert.DoesNotContain(name, b.Html);
            // The name is already taken, so this second add with another password and role is
            // refused and the name stays in the textbox.
            b.Post("tb_name", name, "tb_pass", "other", "ddl_role", "3", "btn_add", "x");
            Assert.Contains("value=\"" + name + "\"", b.Html);
            // Only one row exists for the name, still with role 2, and the first password still
            // logs in.
            Assert.Single(Regex.Matches(b.Get("admin/show_users.aspx").Html, "<td>" + Regex.Escape(name) + "</td><td>2</td>").Cast<Match>());
            Assert.Equal("/Controll.aspx", Browser.Login(name, "pw").Url.AbsolutePath);
        }

        [Fact]
        public void DoLoop_NestedLoopsGiveTwoVariableTableAndDelayWaits()
        {
            Browser b = Admin();
            var watch = Stopwatch.StartNew();
            // Outer a takes 1 to 2 and inner b takes 1 to 3. The 1500 ms delay item after the
            // loops must hold the Start call back for that long.
            JArray items = Run(b, Loop("a", 1, 2, Loop("b", 1, 3, Text(Instrument, "CURR %a%.%b%; CURR?"))), new { type = "delay", delay = 1500 });
            Assert.True(watch.ElapsedMilliseconds >= 1500);
            // The inner text's table has rows keyed by a and columns headed "b=n " with a trailing
            // space. For example, a = 2, b = 3 writes "CURR 2.3" and reads back "2.3".
            JToken output = items[0]["childs"][0]["childs"][0]["output"];
            Assert.Equal("a", (string)output["head"]["0"]);
            Assert.Equal("b=3 ", (string)output["head"]["b=3 "]);
            Assert.Equal("2.3", (string)output["2"]["b=3 "]);
            Assert.Equal("1.2", (string)output["1"]["b=2 "]);
        }

        [Fact]
        public void AddLab_OverlapAtEitherEndIsRefused()
        {
            // This slot runs from 10:00 to 10:59. Slots that overlap its start, its end or both
            // are refused, while 09:00 to 09:59 only touches it and is accepted.
            AddLabs(new DateTime(2045, 1, 1, 10, 0, 0), 60, 1);
            Assert.Contains("Čas je již obsazen", AddLabs(new DateTime(2045, 1, 1, 9, 30, 0), 60, 1).Html);
            Assert.Contains("Čas je již obsazen", AddLabs(new DateTime(2045, 1, 1, 10, 30, 0), 60, 1).Html);
            Assert.Contains("Čas je již obsazen", AddLabs(new DateTime(2045, 1, 1, 9, 45, 0), 120, 1).Html);
            Assert.Single(AddLabs(new DateTime(2045, 1, 1, 9, 0, 0), 60, 1).Init("labs ="));
        }
    }
}
