/*
 * Drives the updater both as a real process and piece by piece. Products go into the machine's
 * registry, and the settings folders follow XDG_DATA_HOME and XDG_CONFIG_HOME into a temporary
 * folder. Program's non-public statics are reached by reflection. RunWindow calls Main on the test
 * thread and uses a WinForms timer to find, adjust and close the window so Main returns. Files
 * under stubs/www/load and the stored uploads tie the tests to the test server. Dispose undoes the
 * current-folder, registry and notification-file changes.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Quanotra.CresusUpdater;
using Quanotra.CresusUpdater.HotFixes;
using Xunit;

namespace Quanotra.Tests
{
    /// <summary>
    /// Runs the updater against the stand-in server that stubs/start starts, with the settings
    /// folders in a temporary folder; the tests share Mono's registry and run one after another.
    /// </summary>
    [Collection("updater")]
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// Program is reached through the assembly of a public type; its Main, handlers and static
        /// properties are used only by reflection.
        /// </summary>
        static readonly Type ProgramType = typeof(SoftwareRecord).Assembly.GetType("Quanotra.CresusUpdater.Program");
        /// <summary>
        /// A file put here is served by the test server; updater-notification.htm here turns on the
        /// notification page.
        /// </summary>
        static readonly string Load = Path.Combine(FindStubs(), "www", "load");
        readonly string dir = Path.Combine(Path.GetTempPath(), "updater-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Saved because the constructor makes the temporary folder current, and the updater writes
        /// page.html there.
        /// </summary>
        readonly string cwd = Environment.CurrentDirectory;
        readonly string settings;
        readonly string moreSettings;
        readonly string history;
        readonly string safeSettings;

        public UpdaterTests()
        {
            Directory.CreateDirectory(dir);
            // Mono takes LocalApplicationData from XDG_DATA_HOME and ApplicationData from
            // XDG_CONFIG_HOME, so settings, history and the backup tool's settings all land in the
            // temporary folder. CommonApplicationData is not moved, which is why the global
            // settings test restores its file.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(dir, "data"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(dir, "config"));
            Environment.CurrentDirectory = dir;
            // With false, no error is raised when the tree does not exist yet.
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\Quanotra", false);
            settings = Path.Combine(Folders.GetLocalAppData(), "CresusUpdater.settings");
            // Holds tab-separated key and value lines, read by ReadSetting and written by
            // WriteSetting.
            moreSettings = Path.Combine(Folders.GetLocalAppData(), "CresusUpdater-01.settings");
            Folders.Ensure(Folders.GetLocalAppData());
            history = Path.Combine(Folders.GetLocalAppData(), "History");
            Directory.CreateDirectory(history);
            safeSettings = Path.Combine(Folders.GetAppData(), "Crésus Safe", "cryptobackup-settings.ini");
            Directory.CreateDirectory(Path.GetDirectoryName(safeSettings));
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = cwd;
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\Quanotra", false);
            // Removed so a notification page from one test doesn't show in the next.
            File.Delete(Path.Combine(Load, "updater-notification.htm"));
            Directory.Delete(dir, true);
        }

        static string FindStubs()
        {
            // Walks up to the first folder holding stubs/server.py. The trailing slash is cut
            // first, because GetDirectoryName of a path ending in a slash returns that same
            // folder. At the root GetDirectoryName yields null and Path.Combine throws.
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "stubs", "server.py")))
            {
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            }
            return Path.Combine(folder, "stubs");
        }

        static void Product(string path, string version, string installId)
        {
            // Closing the key writes it out at once, for the updater's own process too.
            using (var key = Registry.LocalMachine.CreateSubKey(@"Software\Quanotra\" + path + @"\Setup"))
            {
                key.SetValue("Version", version);
                key.SetValue("InstallID", installId);
            }
        }

        static T Field<T>(object target, string name)
        {
            // Reads a private instance field, such as a radio button of the window, by name; a
            // wrong name gives a null FieldInfo and a NullReferenceException.
            return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        static string Today(int daysAgo = 0)
        {
            // Same form as the last field of a rec: line, year then day of year without padding:
            // on day 40 of year Y, daysAgo 5 gives "Y.35".
            var day = DateTime.Now.AddDays(-daysAgo);
            return day.Year + "." + day.DayOfYear;
        }

        /// <summary>
        /// Program.Main with -relaunched; the shown form gets onShown, then is closed.
        /// </summary>
        static Form RunWindow(string culture, Action<Form> onShown)
        {
            // Stays null when no visible form appears before Main returns.
            Form shown = null;
            var ui = Thread.CurrentThread.CurrentUICulture;
            // The window and page.html follow the UI culture; the old one is restored even when
            // Main throws.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
            try
            {
                using (var timer = new System.Windows.Forms.Timer { Interval = 200 })
                {
                    // Ticks run on this thread inside Main's message loop, every 200 ms, until a
                    // visible form turns up. The timer stops before onShown so the action runs
                    // once, and closing the form lets Main return.
                    timer.Tick += (s, e) =>
                    {
                        var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible);
                        if (form != null)
                        {
                            timer.Stop();
                            shown = form;
                            onShown(form);
                            form.Close();
                        }
                    };
                    timer.Start();
                    // With -relaunched, Main shows the window in this process; without it the
                    // program copies itself to the temporary folder and starts the copy, as the
                    // first test shows. Exceptions from Main arrive wrapped in
                    // TargetInvocationException.
                    ProgramType.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { "-relaunched" } });
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = ui;
            }
            return shown;
        }

        /// <summary>
        /// Crésus Safe's settings: the lines, then SIGN, the SHA-512 of the lines that it checks.
        /// </summary>
        static string Signed(string lines)
        {
            using (var sha = SHA512.Create())
            {
                // The lines must end with a line break so SIGN: starts its own line; the hash
                // covers only the UTF-8 bytes of the lines.
                return lines + "SIGN:" + Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(lines))) + "\n";
            }
        }

        /// <summary>
        /// One history entry with CRLF line ends and spaces around "="; the upload holds it
        /// compacted, without the name attribute.
        /// </summary>
        const string HistoryXml = "<?xml version=\"1.0\"?>\r\n<FileDescription ver=\"2\">\r\n  <File name=\"103dc9f3e1\">\r\n    <Open  at = \"2026-12-01 10:00\" />\r\n  </File>\r\n</FileDescription>\r\n";

        static string[] Telemetry()
        {
            // The test server stores each upload as a file here; comparing the lists before and
            // after a run yields the new uploads.
            return Directory.GetFiles("/var/lib/quanotra-stubs/telemetry");
        }

        [Fact]
        public void StartRelaunchesACopyThatSavesTheVersionsAndSendsTelemetry()
        {
            Product("Cresus", "12.0.3.1000", "CC-1");
            Product("Cresus Salaires", "11.5.2.100", "CS-1");
            // Compta was already notified today for 12.1.0 in WarnAgain mode, so no window opens
            // and page.html must stay unwritten.
            File.WriteAllLines(settings, new[] { "warn-mode:WarnAgain", "rec:Compta|12.0.3|12.1.0|" + Today() });
            File.WriteAllText(safeSettings, Signed("[Backup]\nCRED:www.quanotra.ch:4711\nPATH:/data\n"));
            File.WriteAllText(Path.Combine(history, "a.history"), HistoryXml);
            var sent = Telemetry();

            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CresusUpdater.exe");
            // Started without -relaunched, with standard input closed so it cannot wait on it;
            // TMPDIR points Mono's temporary folder at dir, so the copy lands there.
            var info = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardInput = true };
            info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(dir, "data");
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(dir, "config");
            info.EnvironmentVariables["TMPDIR"] = dir;
            var watch = Stopwatch.StartNew();
            using (var process = Process.Start(info))
            {
                process.StandardInput.Close();
                // The first process must end within 3 seconds with code 0, leaving the work to the
                // copy.
                Assert.True(process.WaitForExit(3000));
                Assert.Equal(0, process.ExitCode);
            }

            // The copy runs from the temporary folder until it ends by itself.
            Func<bool> copyRuns = () => Directory.GetDirectories("/proc").Any(p =>
            {
                // A /proc entry without cmdline, or whose process ends meanwhile, throws
                // IOException. An unreadable one throws UnauthorizedAccessException. Both count as
                // not the copy.
                try { return File.ReadAllText(Path.Combine(p, "cmdline")).Contains(dir + "/tmp"); }
                catch (IOException) { return false; }
                catch (UnauthorizedAccessException) { return false; }
            });
            // Exactly one .exe lies directly in dir: the copy.
            Assert.Single(Directory.GetFiles(dir, "*.exe"));
            // Polls every 200 ms, up to 60 seconds after the launch.
            while (copyRuns() && watch.Elapsed.TotalSeconds < 60)
            {
                Thread.Sleep(200);
            }
            Assert.False(copyRuns());
            // The copy ends no earlier than 5 seconds after the launch.
            Assert.True(watch.Elapsed.TotalSeconds >= 5);
            var lines = File.ReadAllLines(settings);
            Assert.Contains("rec:Compta|12.0.3|12.1.0|" + Today(), lines);
            // Salaires is up to date: both versions are cut to three parts, and "1.1", year 1 day
            // 1, is how a DateTime left at its default is written, since no notice was given.
            Assert.Contains("rec:Sal|11.5.2|11.5.2|1.1", lines);
            Assert.False(File.Exists(Path.Combine(dir, "page.html")));

            // The hot fix replaced the CRED host's www name with the ftp one and signed again. The
            // history file is gone after its upload.
            Assert.Equal(Signed("[Backup]\nCRED:ftp.quanotra.ch:4711\nPATH:/data\n"), File.ReadAllText(safeSettings));
            Assert.False(File.Exists(Path.Combine(history, "a.history")));
            var received = Telemetry().Except(sent).Select(File.ReadAllText).ToList();
            // Two uploads: the history, and the installed products with exactly the two registry
            // products, each with its full registry version and install ID.
            Assert.Equal(2, received.Count);
            Assert.Contains("<FileDescription ver=\"2\"><File><Open at=\"2026-12-01 10:00\"/></File></FileDescription>", received);
            var products = received.Single(r => r.StartsWith("<InstalledProducts machine="));
            Assert.Contains("<Product type=\"compta\" ver=\"12.0.3.1000\" lic=\"CC-1\"/><Product type=\"sal\" ver=\"11.5.2.100\" lic=\"CS-1\"/></InstalledProducts>", products);
            Assert.Equal(2, products.Split(new[] { "<Product " }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void HotFixSignatureRules()
        {
            // The SIGN covers the lines that are not empty.
            File.WriteAllText(safeSettings, Signed("[Backup]\nCRED:www.quanotra.ch:4711\n").Insert(9, "\n"));
            // Index 9 follows "[Backup]\n", so the inserted empty line is outside the signature;
            // the file is still accepted and rewritten with the empty line kept.
            HotFixExecutor.Execute();
            Assert.Equal(Signed("[Backup]\nCRED:ftp.quanotra.ch:4711\n").Insert(9, "\n"), File.ReadAllText(safeSettings));

            // A changed line under an unchanged SIGN: the file is left as it is.
            var forged = Signed("[Backup]\nCRED:www.quanotra.ch:4711\n").Replace("CRED:www.quanotra.ch:4711", "CRED:www.quanotra.ch:4712");
            File.WriteAllText(safeSettings, forged);
            HotFixExecutor.Execute();
            Assert.Equal(forged, File.ReadAllText(safeSettings));

            // Already on the ftp host, with CRLF line ends: nothing is rewritten, so the line ends
            // stay.
            var unchanged = Signed("[Backup]\nCRED:ftp.quanotra.ch:4711\n").Replace("\n", "\r\n");
            File.WriteAllText(safeSettings, unchanged);
            HotFixExecutor.Execute();
            Assert.Equal(unchanged, File.ReadAllText(safeSettings));
        }

        [Fact]
        public void FailedUploadKeepsRecentHistoryOnly()
        {
            File.WriteAllText(Path.Combine(history, "recent.history"), HistoryXml);
            File.WriteAllText(Path.Combine(history, "old.history"), HistoryXml);
            // At 91 days old this file is removed even though the upload fails; the fresh one
            // stays.
            File.SetLastWriteTimeUtc(Path.Combine(history, "old.history"), DateTime.UtcNow.AddDays(-91));
            var collector = new TelemetryCollector();
            collector.Collect();

            // No customer code: the server refuses the upload.
            collector.UploadData("/machine/os");
            // Blocks until the upload started by UploadData has ended.
            TelemetryCollector.WaitForUpload();

            Assert.True(File.Exists(Path.Combine(history, "recent.history")));
            Assert.False(File.Exists(Path.Combine(history, "old.history")));

            // Without an upload, the wait ends by itself.
            var domain = AppDomain.CreateDomain("no upload", null, AppDomain.CurrentDomain.SetupInformation);
            // A new AppDomain has its own statics, so no upload runs there and the wait must end
            // by itself within 30 seconds. A background thread keeps a hang from holding the test
            // host.
            var wait = new Thread(() => domain.DoCallBack(TelemetryCollector.WaitForUpload)) { IsBackground = true };
            wait.Start();
            Assert.True(wait.Join(30000));
        }

        [Fact]
        public void WindowListsOneUpdateInFrenchAndSavesTheChosenMode()
        {
            // The install ID ends in a past date, so the page reports expired rights since that
            // date, as ToShortDateString formats it, and marks the entry invalid.
            Product("Cresus", "12.0.3.1000", "CC-4821-20231231");
            Product("Cresus Salaires", "11.5.2.100", "CS-1");

            // Choosing the new-updates-only option is saved as the first settings line.
            var form = RunWindow("fr-CH", f => Field<RadioButton>(f, "radioButtonWarnNewOnly").Checked = true);

            Assert.NotNull(form);
            var page = File.ReadAllText(Path.Combine(dir, "page.html"));
            Assert.Contains("<p>Une nouvelle version est disponible pour le logiciel suivant :</p>", page);
            Assert.DoesNotContain("#product:", page);
            Assert.Contains("<b>Crésus Comptabilité</b><br>Version installée : 12.0.3<br>Nouvelle version : 12.1.0<br>Droit aux mises à jour échu depuis le " + new DateTime(2023, 12, 31).ToShortDateString(), page);
            Assert.Contains("class=\"invalid\" id=\"compta\"", page);
            Assert.Contains("value=\"Obtenir une mise à jour\"", page);
            Assert.DoesNotContain("Salaires", page);
            var lines = File.ReadAllLines(settings);
            Assert.Equal("warn-mode:WarnOnlyOnNewUpdates", lines[0]);
            Assert.Contains("rec:Compta|12.0.3|12.1.0|" + Today(), lines);
        }

        [Fact]
        public void WindowOpensWhenPageHtmlCannotBeWritten()
        {
            Product("Cresus", "12.0.3.1000", "CC-1");
            // No file can be created in /proc, even by root.
            Environment.CurrentDirectory = "/proc";
            // Even though page.html cannot be written, the window must still open.
            Assert.NotNull(RunWindow("fr-CH", f => { }));
        }

        [Fact]
        public void WindowListsThreeUpdatesInGerman()
        {
            Product("Cresus", "12.0.3.1000", "CC-4821-20231231");
            // An empty install ID.
            Product("Crésus Achats Ventes", "10.1.0.1", "");
            Product("Cresus Salaires", "11.4.0.1", "CS-1");
            File.WriteAllLines(settings, new[] { "warn-mode:WarnOnlyOnNewUpdates" });

            var form = RunWindow("de-CH", f =>
            {
                Assert.True(Field<RadioButton>(f, "radioButtonWarnNewOnly").Checked);
                Field<RadioButton>(f, "radioButtonWarnAgain").Checked = true;
            });

            Assert.NotNull(form);
            var page = File.ReadAllText(Path.Combine(dir, "page.html"));
            Assert.Contains("<p>Für folgende Software sind neue Versionen verfügbar:</p>", page);
            Assert.DoesNotContain("ist eine neue Version", page);
            // Entries come in the order av, compta, sal. The two install IDs without a date get
            // the no-rights text, and all three get a buy button.
            Assert.True(page.IndexOf("id=\"av\"") < page.IndexOf("id=\"compta\"") && page.IndexOf("id=\"compta\"") < page.IndexOf("id=\"sal\""));
            Assert.Contains("Updaterecht am " + new DateTime(2023, 12, 31).ToShortDateString() + " abgelaufen", page);
            Assert.Equal(2, page.Split(new[] { "Kein Updaterecht" }, StringSplitOptions.None).Length - 1);
            Assert.Equal(3, page.Split(new[] { "\"Update kaufen\"" }, StringSplitOptions.None).Length - 1);
            Assert.Equal("warn-mode:WarnAgain", File.ReadAllLines(settings)[0]);
        }

        /// <summary>
        /// The web browser shows nothing under Mono: the page in use is told by the radio buttons,
        /// hidden only for a message, and by page.html, written only for the updates.
        /// </summary>
        static bool ShowsMessage()
        {
            // Starts true, so a window whose radio button is visible counts as the updates page.
            var radioShown = true;
            Assert.NotNull(RunWindow("fr-CH", f => radioShown = Field<RadioButton>(f, "radioButtonWarnAgain").Visible));
            return !radioShown;
        }

        [Fact]
        public void UserMessageComesFirstAndIsShownOnce()
        {
            Product("Cresus", "12.0.3.1000", "CC-1");
            File.WriteAllText(Path.Combine(Load, "updater-notification.htm"), "<html><body>Notification</body></html>");
            // notification-id 42 in the extra settings; the server answers with a user message for
            // it.
            File.WriteAllLines(moreSettings, new[] { "notification-id\t42" });
            // A new engine reads the extra settings just written.
            ProgramType.GetProperty("UpdateEngine").SetValue(null, new UpdateEngine());
            Assert.Equal("Nos bureaux seront fermés du 24 décembre au 2 janvier.\n", ProgramType.GetMethod("GetUserMessages").Invoke(null, null));

            // The notification page exists too, yet the user message is shown. The id is then
            // stored as "*" and GetUserMessages returns null, so the message shows once.
            Assert.True(ShowsMessage());

            Assert.False(File.Exists(Path.Combine(dir, "page.html")));
            Assert.Contains("notification-id\t*", File.ReadAllLines(moreSettings));
            Assert.Null(ProgramType.GetMethod("GetUserMessages").Invoke(null, null));
        }

        [Fact]
        public void NotificationPageComesBeforeTheUpdates()
        {
            Product("Cresus", "12.0.3.1000", "CC-1");
            // Null until the notification file exists in the served folder, then exactly its text.
            Assert.Null(ProgramType.GetMethod("GetNotificationMessage").Invoke(null, null));
            File.WriteAllText(Path.Combine(Load, "updater-notification.htm"), "<html><body>Notification</body></html>");
            Assert.Equal("<html><body>Notification</body></html>", ProgramType.GetMethod("GetNotificationMessage").Invoke(null, null));

            Assert.True(ShowsMessage());

            Assert.False(File.Exists(Path.Combine(dir, "page.html")));
            // Unlike a user message, the notification page does not mark the id as shown.
            Assert.DoesNotContain("notification-id\t*", File.ReadAllText(moreSettings));
        }

        /// <summary>
        /// Runs HandleNewSoftwareAvailable on a record that last saw "seen", notified daysAgo days
        /// ago, under the given mode and force flag. The callback stores any exception in error so
        /// it fails the test on this thread. The wait lasts at most 10 seconds, and ForceUpdate is
        /// reset so later checks are unforced.
        /// </summary>
        static SoftwareRecord Check(string urlName, string seen, int daysAgo, WarnMode mode = WarnMode.WarnAgain, bool force = false)
        {
            var engine = (UpdateEngine)ProgramType.GetProperty("UpdateEngine").GetValue(null);
            engine.WarnMode = mode;
            ProgramType.GetProperty("ForceUpdate").SetValue(null, force);
            var handle = ProgramType.GetMethod("HandleNewSoftwareAvailable", BindingFlags.NonPublic | BindingFlags.Static);
            var record = new SoftwareRecord { UrlName = urlName, AvailableVersion = seen, LastNotificationDate = DateTime.Now.AddDays(-daysAgo) };
            Exception error = null;
            using (var done = new ManualResetEvent(false))
            {
                new SoftwareUpdate(record, update =>
                {
                    try { handle.Invoke(null, new object[] { update }); }
                    catch (Exception ex) { error = ex; }
                    finally { done.Set(); }
                });
                Assert.True(done.WaitOne(10000));
            }
            ProgramType.GetProperty("ForceUpdate").SetValue(null, false);
            Assert.Null(error);
            return record;
        }

        [Fact]
        public void NewVersionRules()
        {
            Product("Cresus", "12.0.3.1000", "CC-1");
            Product("Cresus Salaires", "11.5.2.100", "CS-1");
            Product("Cresus Facturation", "13.0.0.8 Demo", "CF-1");
            Product("Cresus Graphe", "5.0", "CG-1");
            ProgramType.GetProperty("UpdateEngine").SetValue(null, new UpdateEngine());

            // Compta never seen: it gets a notice, 12.0.3.1000 is cut to 12.0.3, the server offers
            // 12.1.0, and the notice date becomes today.
            var fresh = Check("Compta", null, 100);
            Assert.True(fresh.NotifyNewVersion);
            Assert.Equal("12.0.3", fresh.InstalledVersion);
            Assert.Equal("12.1.0", fresh.AvailableVersion);
            Assert.Equal("CC-1", fresh.ProductInstallID);
            Assert.Equal(DateTime.Today, fresh.LastNotificationDate.Date);

            var upToDate = Check("Sal", null, 100);
            Assert.False(upToDate.NotifyNewVersion);
            Assert.Equal("11.5.2", upToDate.AvailableVersion);

            // With 12.1.0 already seen in WarnAgain mode, one day is too soon and six days is
            // enough. WarnOnlyOnNewUpdates never repeats a seen version, and force skips the
            // interval.
            Assert.False(Check("Compta", "12.1.0", 1).NotifyNewVersion);
            Assert.True(Check("Compta", "12.1.0", 6).NotifyNewVersion);
            Assert.False(Check("Compta", "12.1.0", 6, WarnMode.WarnOnlyOnNewUpdates).NotifyNewVersion);
            Assert.True(Check("Compta", "12.1.0", 1, force: true).NotifyNewVersion);

            // A two-part version is kept as it stands.
            Assert.Equal("5.0", Check("Graphe", null, 100).InstalledVersion);

            // A version with a space counts as a demo: no installed version and no notice.
            var demo = Check("Fact", null, 100);
            Assert.False(demo.NotifyNewVersion);
            Assert.Null(demo.InstalledVersion);
        }

        [Fact]
        public void SettingsFiles()
        {
            var engine = new UpdateEngine();
            // No settings file yet, so this counts as the first run today.
            Assert.True(engine.FirstTimeToday);
            engine.WarnMode = WarnMode.WarnOnlyOnNewUpdates;
            var record = engine.GetRecord("Compta", "Crésus Comptabilité");
            record.InstalledVersion = "12.0.3";
            record.AvailableVersion = "12.1.0";
            record.LastNotificationDate = new DateTime(2024, 2, 1);
            engine.WriteSetting("notification-id", "42");
            engine.SaveSettings();

            var loaded = new UpdateEngine();
            Assert.False(loaded.FirstTimeToday);
            Assert.Equal(WarnMode.WarnOnlyOnNewUpdates, loaded.WarnMode);
            var back = loaded.GetRecord("Compta", "Crésus Comptabilité");
            Assert.Equal("12.0.3", back.InstalledVersion);
            Assert.Equal("12.1.0", back.AvailableVersion);
            Assert.Equal(new DateTime(2024, 2, 1), back.LastNotificationDate);
            Assert.Equal("42", loaded.ReadSetting("notification-id"));

            // A file last written yesterday makes a new engine see the first run of today again.
            File.SetLastWriteTime(settings, DateTime.Now.AddDays(-1));
            Assert.True(new UpdateEngine().FirstTimeToday);

            // With duplicate rec lines the later one wins; extra settings lines count only with
            // exactly two tab-separated fields.
            File.WriteAllLines(settings, new[] { "rec:Sal|1.0.0|1.0.0|2024.1", "rec:Sal|2.0.0|2.1.0|2024.2", "warn-mode:WarnAgain" });
            File.WriteAllLines(moreSettings, new[] { "a\tb", "c\td\te", "plain" });
            loaded = new UpdateEngine();
            Assert.Equal("2.1.0", loaded.GetRecord("Sal", "x").AvailableVersion);
            Assert.Equal("b", loaded.ReadSetting("a"));
            Assert.Null(loaded.ReadSetting("c"));

            // With an unknown warn-mode value the mode reads WarnOnlyOnNewUpdates, and neither the
            // rec line after it nor the extra settings are loaded.
            File.WriteAllLines(settings, new[] { "warn-mode:WarnOnlyOnNewUpdates", "warn-mode:Never", "rec:Sal|2.0.0|2.1.0|2024.2" });
            loaded = new UpdateEngine();
            Assert.Equal(WarnMode.WarnOnlyOnNewUpdates, loaded.WarnMode);
            Assert.Null(loaded.GetRecord("Sal", "x").AvailableVersion);
            Assert.Null(loaded.ReadSetting("a"));
        }

        [Fact]
        public void GlobalSettingsMachineGuid()
        {
            var common = Path.Combine(Folders.GetCommonAppData(), "CresusUpdater (global).settings");
            var local = Path.Combine(Folders.GetLocalAppData(), "CresusUpdater (global).settings");
            Folders.Ensure(Folders.GetCommonAppData());
            // Common application data is outside the temporary folder, so its file is saved here
            // and put back in finally.
            var saved = File.Exists(common) ? File.ReadAllText(common) : null;
            try
            {
                var first = Guid.NewGuid();
                var second = Guid.NewGuid();
                File.WriteAllText(common, "machine:" + first);
                File.WriteAllText(local, "machine:" + second);
                var globalSettings = new GlobalSettings();
                Assert.True(globalSettings.Load());
                // The common file wins over the user's; without it the user's file is used.
                Assert.Equal(first, globalSettings.MachineGuid);

                File.Delete(common);
                globalSettings = new GlobalSettings();
                globalSettings.Load();
                Assert.Equal(second, globalSettings.MachineGuid);

                // An unreadable GUID: Load still succeeds, makes a new GUID and writes it back
                // after "machine:".
                File.WriteAllText(common, "machine:not-a-guid");
                globalSettings = new GlobalSettings();
                Assert.True(globalSettings.Load());
                Assert.NotEqual(second, globalSettings.MachineGuid);
                Assert.Equal("machine:" + globalSettings.MachineGuid, File.ReadAllText(common).Trim());
            }
            finally
            {
                if (saved == null) File.Delete(common);
                else File.WriteAllText(common, saved);
            }
        }

        [Fact]
        public void WebReaderReportsStatusAndError()
        {
            HttpStatusCode status;
            string error;
            // A 404 from the server gives null and NotFound, with only the attempt without proxy
            // reported.
            Assert.Null(WebReader.ReadWebContent("http://www.vendor.example/load/missing.htm", out status, out error));
            Assert.Equal(HttpStatusCode.NotFound, status);
            Assert.StartsWith(ErrorMessages.WithoutProxy + " ", error);
            Assert.DoesNotContain(ErrorMessages.WithProxy, error);

            // A name that never resolves gives ServiceUnavailable, and both attempts are reported,
            // the proxy one after a CRLF.
            Assert.Null(WebReader.ReadWebContent("http://unknown.invalid/", out status, out error));
            Assert.Equal(HttpStatusCode.ServiceUnavailable, status);
            Assert.StartsWith(ErrorMessages.WithoutProxy + " ", error);
            Assert.Contains("\r\n" + ErrorMessages.WithProxy + " ", error);
        }

        [Fact]
        public void SerialRules()
        {
            // An install ID ending in a valid past date: out of limits, no end of validity,
            // invalid since that date.
            var expired = new SoftwareRecord { ProductInstallID = "CC-4821-20231231" };
            Assert.False(expired.IsSerialWithinLimits());
            Assert.Null(expired.GetSerialValidUntil());
            Assert.Equal(new DateTime(2023, 12, 31), expired.GetSerialInvalidSince());

            // Empty, dots only, no date part, an eight-digit part that is no real date, and null
            // all give false and two nulls.
            foreach (var serial in new[] { "", "...", "CC-4821", "CC-20231341", null })
            {
                var record = new SoftwareRecord { ProductInstallID = serial };
                Assert.False(record.IsSerialWithinLimits());
                Assert.Null(record.GetSerialValidUntil());
                Assert.Null(record.GetSerialInvalidSince());
            }
        }
    }
}
