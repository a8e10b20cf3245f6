/*
 * Loads a table of titled text bits from a SQL Server Compact file into a grid, writes grid edits
 * back on Save, and checks for updates on a background thread. Load builds the adapter that Save
 * later reuses, so Save works only after a successful Load. The update check reports back to the
 * UI thread through Invoke, and if a new setup is started it sets _keepTemp before closing.
 * FormClosed passes that flag to Program.BeforeExit.
 */
using System;
using System.Data;
using System.Data.SqlServerCe;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace TextBits
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Created in Load and reused by Save, so both read and write the same SELECT.
        /// </summary>
        private SqlCeDataAdapter _adapter;
        private DataTable _bits = new DataTable();
        /// <summary>
        /// Set only after a downloaded setup has been started; the tests show BeforeExit(true)
        /// leaves the temp folder in place.
        /// </summary>
        private bool _keepTemp;

        public frmMain()
        {
            InitializeComponent();
            lblVersion.Text = Program.VersionString;
        }

        private void frmMain_Load(object sender, EventArgs e)
        {
            // The database (ITB file) given on the command line, else the default one beside the program
            string dbPath = Program.ArgsDbPath ??
                Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\TextBits.itb";
            string connectionString = "Data Source=" + dbPath;
            try
            {
                // A database is created only when the file is missing. An existing file that is
                // not a database fails at Fill and goes to HandleException.
                if (!File.Exists(dbPath))
                {
                    new SqlCeEngine(connectionString).CreateDatabase();
                    using (var connection = new SqlCeConnection(connectionString))
                    {
                        connection.Open();
                        new SqlCeCommand("CREATE TABLE TextBits (Title NVARCHAR(100) PRIMARY KEY, Body NVARCHAR(4000))",
                            connection).ExecuteNonQuery();
                    }
                }
                _adapter = new SqlCeDataAdapter("SELECT Title, Body FROM TextBits", connectionString);
                // The command builder attaches itself to the adapter and generates INSERT, UPDATE
                // and DELETE commands from the SELECT. Update and delete rely on the Title primary
                // key.
                new SqlCeCommandBuilder(_adapter);
                _adapter.Fill(_bits);
                dgvBits.DataSource = _bits;
            }
            catch (Exception ex)
            {
                Program.HandleException(ex, false, this);
            }
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            try
            {
                // Commits the cell being edited, then pushes the pending row into _bits, so that
                // Update sees the row.
                dgvBits.EndEdit();
                BindingContext[_bits].EndCurrentEdit();
                // A duplicate Title or a Body over 4000 characters makes this throw, and the
                // exception goes to HandleException.
                _adapter.Update(_bits);
            }
            catch (Exception ex)
            {
                Program.HandleException(ex, false, this);
            }
        }

        private void btnCheckUpdates_Click(object sender, EventArgs e)
        {
            // Runs on a background thread so the network check does not freeze the form and does
            // not keep the process alive after exit.
            new Thread(CheckForUpdates) { IsBackground = true }.Start();
        }

        private void CheckForUpdates()
        {
            Version latestVer = Program.GetLatestVersion(this);
            if (latestVer == null)
                return;
            // A remote version equal to or older than the running assembly counts as up to date.
            if (latestVer <= Assembly.GetEntryAssembly().GetName().Version)
                Invoke(new Action(() => MessageBox.Show(this, "Important Text Bits is up to date.",
                    "Important Text Bits - Update")));
            else if ((DialogResult)Invoke(new Func<DialogResult>(() => MessageBox.Show(this,
                "Version " + latestVer + " is available.\nDownload and install it now?",
                "Important Text Bits - Update", MessageBoxButtons.YesNo))) == DialogResult.Yes)
            {
                string setupPath = Program.DownloadLatestVersion();
                if (setupPath != null)
                    Invoke(new Action(() =>
                    {
                        // Runs on the UI thread. It starts the setup, keeps the temp folder that
                        // holds the download, and closes the form.
                        Process.Start(setupPath);
                        _keepTemp = true;
                        Close();
                    }));
            }
        }

        private void frmMain_FormClosed(object sender, FormClosedEventArgs e)
        {
            Program.BeforeExit(_keepTemp);
        }
    }
}
