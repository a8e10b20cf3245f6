/*
 * xUnit tests drive frmMain and Program end to end. They cover saving to and reopening a fresh
 * database, logging a file that is not a database, BeforeExit's temp-folder rule, and update and
 * error-report traffic against a local ComputeServer stub. Private Program methods are reached
 * through reflection. Program.ArgsDbPath and Settings.Default["DevMode"] are shared static state,
 * so each test sets the values it needs rather than relying on another test.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using TextBits.Properties;
using TextBits.Stubs;
using Xunit;

namespace TextBits.Tests
{
    public class ProgramTests
    {
        private static frmMain ShowMainWindow(string dbPath)
        {
            // Must be set before the form is shown, because Show raises Load, which reads this
            // path.
            Program.ArgsDbPath = dbPath;
            var form = new frmMain();
            form.Show();
            return form;
        }

        [Fact]
        public void BitSavedInANewDatabaseIsShownWhenItIsOpenedAgain()
        {
            // A GUID name means the file does not exist yet, so Load creates the database and
            // table.
            string dbPath = Path.GetTempPath() + Guid.NewGuid() + ".itb";
            frmMain form = ShowMainWindow(dbPath);
            var bits = (DataTable)form.dgvBits.DataSource;
            Assert.Empty(bits.Rows);
            bits.Rows.Add("Greeting", "Hello there");
            form.btnSave.PerformClick();
            // A second window opens the same path, so the row is read back from disk and not from
            // the first form's table.
            Assert.Equal("Hello there", ((DataTable)ShowMainWindow(dbPath).dgvBits.DataSource).Rows[0]["Body"]);
        }

        [Fact]
        public void FileThatIsNotADatabaseIsLoggedNotACrash()
        {
            Settings.Default["DevMode"] = false;
            string logFilePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "/ErrorLog.csv";
            File.Delete(logFilePath);
            // GetTempFileName creates the file, so Load skips creation and Fill fails on the text.
            string dbPath = Path.GetTempFileName();
            File.WriteAllText(dbPath, "not a database");
            ShowMainWindow(dbPath);

            Form dialog = null; // HandleException asks whether to send the report
            // Polls up to 100 times, every 100 ms, for any open form other than frmMain. If none
            // appears, dialog stays null and the next line throws.
            for (int i = 0; i < 100 && dialog == null; i++, Thread.Sleep(100))
                dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is frmMain));
            // The dialog belongs to another thread, so Close is marshalled to it.
            dialog.Invoke(new Action(dialog.Close));
            Assert.Contains("not a database", File.ReadAllText(logFilePath));
            File.Delete(logFilePath);
        }

        [Fact]
        public void BeforeExitRemovesTheTempFolderUnlessKept()
        {
            // The folder exists first, so the call with true has something to keep.
            Directory.CreateDirectory(Program.TempFolderPath);
            Program.BeforeExit(true);
            Assert.True(Directory.Exists(Program.TempFolderPath));
            Program.BeforeExit(false);
            Assert.False(Directory.Exists(Program.TempFolderPath));
        }

        [Fact]
        public void LatestVersionIsCheckedAndDownloadedFromTheComputeServer()
        {
            Settings.Default["DevMode"] = false;
            // With DevMode off, the URL GetComputeURL builds for an empty path must begin with the
            // remote prefix.
            Assert.StartsWith("https://compute", (string)typeof(Program).GetMethod("GetComputeURL",
                BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { "" }));
            Settings.Default["DevMode"] = true;
            string setupPath = typeof(frmMain).Assembly.Location;
            // The stub serves this test assembly as the setup, so its version is the one
            // GetLatestVersion must return.
            using (ComputeServer.Start(setupPath, null))
            {
                Assert.Equal(AssemblyName.GetAssemblyName(setupPath).Version, Program.GetLatestVersion(null));
                Directory.CreateDirectory(Program.TempFolderPath);
                string downloadedPath = Program.DownloadLatestVersion();
                Assert.StartsWith(Program.TempFolderPath, downloadedPath);
                Assert.Equal(File.ReadAllBytes(setupPath), File.ReadAllBytes(downloadedPath));
            }
        }

        /// <summary>
        /// The exception is really thrown, so it has a stack trace. Exceptions raised inside the
        /// invoked method reach the caller wrapped in TargetInvocationException.
        /// </summary>
        private static void SendErrorReport(string logFilePath)
        {
            try
            {
                throw new InvalidOperationException("Test error");
            }
            catch (Exception ex)
            {
                typeof(Program).GetMethod("ProcessRemoteException", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { ex, logFilePath });
            }
        }

        [Fact]
        public void ErrorReportIsStoredAndTheLogDeletedOrTheRefusalThrown()
        {
            Settings.Default["DevMode"] = true;
            string reportsFolder = Path.GetTempPath() + Guid.NewGuid();
            string logFilePath = Path.GetTempFileName();
            using (ComputeServer.Start(null, reportsFolder))
            {
                // The reports folder does not exist yet, so the stub refuses. The refusal must
                // name the folder and leave the log file in place.
                var refusal = Assert.Throws<TargetInvocationException>(() => SendErrorReport(logFilePath));
                Assert.Contains(reportsFolder, refusal.InnerException.Message);
                Assert.True(File.Exists(logFilePath));

                // Once the folder exists, exactly one report holding the message is stored and the
                // log is deleted.
                Directory.CreateDirectory(reportsFolder);
                SendErrorReport(logFilePath);
                Assert.False(File.Exists(logFilePath));
                Assert.Contains("Test error", File.ReadAllText(Directory.GetFiles(reportsFolder).Single()));
            }
        }
    }
}
