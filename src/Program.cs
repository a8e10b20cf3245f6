/*
 * Starts the desktop application: it may take a database path from the first command-line
 * argument, brings user settings forward once, creates a hidden temp folder and then runs the main
 * form. Errors from the UI thread and from the helpers all go to HandleException. On a background
 * worker, HandleException adds a CSV row to a log file beside the executable. If the user agrees,
 * or when the call is silent or in dev mode, it also posts the innermost exception and the whole
 * log as JSON to a remote service. The version check, the installer download and the error upload
 * all build their URLs through GetComputeURL. BeforeExit saves settings and removes the temp
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using System.Data.SqlServerCe;
using System.Data;
using System.Windows.Forms;
using System.Threading;
using System.ComponentModel;

namespace TextBits
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Should the app use a different database?
            if (args.Length > 0)
                ArgsDbPath = args[0];

            // Upgrade settings for old versions
            if (Properties.Settings.Default.NeedsSettingsUpgrade)
            {
                // Upgrade copies values stored by the previous version's settings; clearing the
                // flag keeps this to the first launch after an update, once BeforeExit has saved
                // it.
                Properties.Settings.Default.Upgrade();
                Properties.Settings.Default.NeedsSettingsUpgrade = false;
            }

            // Create temp folder
            if (!Directory.Exists(TempFolderPath))
            {
                DirectoryInfo dinf = Directory.CreateDirectory(TempFolderPath);
                // Assigning Attributes replaces every attribute with Hidden alone rather than
                // adding Hidden to the existing ones.
                dinf.Attributes = FileAttributes.Hidden;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // ThreadException covers exceptions raised on the UI message loop; they are handled
            // non-silently, so the user is asked before the report is sent.
            Application.ThreadException += Application_ThreadException;
            Application.Run(new frmMain());
        }

        /// <summary>
        /// Holds the first command-line argument, or null when Main receives none.
        /// </summary>
        public static string ArgsDbPath { get; set; }

        public static string VersionString
        {
            get
            {
                return "Version: " + _thisAssembly.Version.ToString();
            }
        }

        /// <summary>
        /// Read once from the entry assembly; its Version feeds VersionString and the error report,
        /// and its Name is sent as the app field.
        /// </summary>
        private static AssemblyName _thisAssembly = Assembly.GetEntryAssembly().GetName();

        // catches all unhandled exceptions
        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            HandleException(e.Exception, false);
        }

        /// <summary>
        /// Passing true leaves TempFolderPath on disk, together with any installer that
        /// DownloadLatestVersion saved there.
        /// </summary>
        public static void BeforeExit(bool keepTemp)
        {
            Properties.Settings.Default.Save();

            if (!keepTemp && Directory.Exists(TempFolderPath))
            {
                try
                {
                    Directory.Delete(TempFolderPath, true);
                }
                catch (Exception ex)
                {
                    // A failed delete is logged and reported silently, so no prompt appears while
                    // the app is exiting.
                    HandleException(ex, true);
                }
            }
        }

        #region Errors Handling

        public static void HandleException(Exception excep, bool silent)
        {
            // Form.ActiveForm is null when none of the app's forms is active; the null-conditional
            // Invoke calls then skip the dev-mode message boxes.
            HandleException(excep, silent, Form.ActiveForm);
        }

        public static void HandleException(Exception excep, bool silent, Form sender)
        {
            using (var topWorker = new BackgroundWorker())
            {
                // This runs on a thread-pool thread, so file logging and the upload do not block
                // the caller; the dev-mode boxes are marshalled through sender.Invoke.
                topWorker.DoWork += delegate
                {
                    string logFilePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\ErrorLog.csv";
                    // Only the innermost exception is kept: if A wraps B and B wraps C, C's
                    // message, source and site are logged and sent.
                    while (excep.InnerException != null) { excep = excep.InnerException; }
                    if (Properties.Settings.Default.DevMode)
                        sender?.Invoke(new Action(() => MessageBox.Show(excep.Message)));
                    try
                    {
                        // Each row has four quoted fields: time, message, source and target site.
                        // Quotes inside the message are doubled per CSV rules, so He said "hi" is
                        // stored as "He said ""hi""".
                        File.AppendAllText(logFilePath,
                            "\"" + DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss") + "\"," +
                            "\"" + excep.Message.Replace("\"", "\"\"") + "\"," +
                            "\"" + excep.Source + "\"," +
                            "\"" + excep.TargetSite + "\"" +
                            Environment.NewLine);
                    }
                    catch (Exception ex)
                    {
                        if (Properties.Settings.Default.DevMode)
                            sender?.Invoke(new Action(() => MessageBox.Show(ex.Message)));
                    }

                    // The || short-circuits, so in DevMode or on a silent call the report is sent
                    // without a prompt; otherwise it is sent only if the user answers Yes.
                    if (Properties.Settings.Default.DevMode || silent ||
                        MessageBox.Show("An error occurred. Would you permit the application to send " +
                        "the error information to Fabrikam Works to help us indentify and correct this issue?\n" +
                        "The contents of this ITB file will NOT be sent, nor will any other information be sent " +
                        "that can in any way infringe upon your privacy.", "Important Text Bits", MessageBoxButtons.YesNo,
                        MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                    {
                        try
                        {
                            //Process the message async
                            ProcessRemoteException(excep, logFilePath);
                            // Reached only when ProcessRemoteException returns without throwing,
                            // which means the server answered "OK".
                            if (!silent)
                                MessageBox.Show("The error information was successfully sent.", "Important Text Bits",
                                    MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
                        }
                        catch (Exception ex)
                        {
                            // A failed send is written to the same log with a prefix; the empty
                            // catch keeps a logging failure from escaping the worker.
                            try
                            {
                                File.AppendAllText(logFilePath, "\"" + DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss") + "\"," +
                                    "\"While sending error info message - " + ex.Message.Replace("\"", "\"\"") + "\"," +
                                    "\"" + ex.Source + "\"," +
                                    "\"" + ex.TargetSite + "\"" +
                                    Environment.NewLine);
                            }
                            catch { }
                            if (!silent)
                            {
                                MessageBox.Show("We are sorry, the update failed.", "Important Text Bits",
                                MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                            }
                        }
                    }
                };
                topWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Returns null when the request throws, the status is not OK or the body is empty;
        /// otherwise the body must parse as a Version. sender is used to show the failure box on
        /// its UI thread.
        /// </summary>
        public static Version GetLatestVersion(Form sender)
        {
            Version lastVer = null;
            string lastVerStr = null;
            try
            {
                String url = GetComputeURL(Properties.Resources.GetLatestVersionURL);
                WebRequest request = WebRequest.Create(url);
                request.Method = "GET";

                WebResponse response = request.GetResponse();
                // The cast relies on GetComputeURL always producing an http or https URL.
                if (((HttpWebResponse)response).StatusCode == HttpStatusCode.OK)
                {
                    using (Stream respStream = response.GetResponseStream())
                    using (StreamReader reader = new StreamReader(respStream))
                    {
                        lastVerStr = reader.ReadToEnd();
                        reader.Close(); reader.Dispose();
                        respStream.Close(); respStream.Dispose();
                    }
                }
                response.Close();

            }
            catch (WebException ex)
            {
                sender.Invoke(new Action(() =>
                {
                    MessageBox.Show("The server could not be reached.\nPlease check your internet connection.",
                        "Important Text Bits - Update", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }));
                // Each failure is both shown to the user and logged silently, without a send
                // prompt.
                HandleException(ex, true);
            }
            catch (Exception ex)
            {
                sender.Invoke(new Action(() =>
                {
                    MessageBox.Show(ex.Message + "\nPlease check your internet connection.",
                        "Important Text Bits - Update", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }));
                HandleException(ex, true);
            }

            // A body of "2.1.0", for example, becomes Version 2.1.0, which callers can compare
            // with the running assembly's version.
            if (!String.IsNullOrEmpty(lastVerStr))
                lastVer = new Version(lastVerStr);
            return lastVer;
        }

        /// <summary>
        /// Returns the installer path only after the whole body has been written; it returns null
        /// on a non-OK status, another content type or any exception.
        /// </summary>
        public static string DownloadLatestVersion()
        {
            string savePath = null;
            string setupPath = TempFolderPath + "\\InstallChashavshavon.exe";

            try
            {
                String url = GetComputeURL(Properties.Resources.DownloadApplicationURL);
                WebRequest request = WebRequest.Create(url);
                request.Method = "GET";
                WebResponse response = request.GetResponse();
                if (((HttpWebResponse)response).StatusCode == HttpStatusCode.OK
                    && response.ContentType == "application/octet-stream")
                {
                    if (File.Exists(setupPath))
                        File.Delete(setupPath);

                    // The body is copied in chunks of up to 256 bytes until Read returns 0, which
                    // marks the end of the stream.
                    byte[] buffer = new byte[256];
                    using (Stream respStream = response.GetResponseStream())
                    using (FileStream sw = new FileStream(setupPath, FileMode.Create))
                    {
                        int len = 0;
                        do
                        {
                            len = respStream.Read(buffer, 0, buffer.Length);
                            if (len > 0)
                                sw.Write(buffer, 0, len);
                        }
                        while (len != 0);
                        respStream.Close(); respStream.Dispose();
                        sw.Close(); sw.Dispose();
                    }
                    savePath = setupPath;
                }
                response.Close();
            }
            catch (Exception ex)
            {
                HandleException(ex, true);
            }

            return savePath;
        }

        /// <summary>
        /// The whole log is uploaded as filedata and deleted only after an "OK" reply, so rows from
        /// failed sends stay in the file and go out with the next report.
        /// </summary>
        private static void ProcessRemoteException(Exception excep, string logFilePath)
        {
            // When no log file exists, an empty string is sent as filedata.
            string logFileContents = File.Exists(logFilePath) ? File.ReadAllText(logFilePath) : "";
            string version = _thisAssembly.Version.ToString();

            String url = GetComputeURL(Properties.Resources.SendErrorReportURL);
            WebRequest request = WebRequest.Create(url);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string inputJson = serializer.Serialize(new
            {
                app = _thisAssembly.Name,
                ver = version,
                errMessage = excep.Message,
                errSource = excep.Source,
                errSite = excep.TargetSite.ToString(),
                errTrace = excep.StackTrace,
                filename = "",
                filepath = "",
                filedata = logFileContents,
                type = "csv"
            });

            // ContentLength must be the UTF-8 byte count, not the character count; "é", for
            // example, is one character but two bytes.
            byte[] requestBytes = Encoding.UTF8.GetBytes(inputJson);
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            request.ContentLength = requestBytes.Length;
            // 30000 ms, that is 30 seconds, for the request.
            request.Timeout = 30000;

            using (Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(requestBytes, 0, requestBytes.Length);
                requestStream.Close();

                // The reply must be a JSON object whose "d" member is "OK". Any other value is
                // thrown as an exception message, which HandleException logs as a send failure. A
                // missing "d" key throws KeyNotFoundException.
                WebResponse response = request.GetResponse();
                using (Stream respStream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(respStream))
                {
                    string rtJson = reader.ReadToEnd();
                    Dictionary<string, string> rt = serializer.Deserialize<Dictionary<string, string>>(rtJson);
                    reader.Close(); reader.Dispose();
                    respStream.Close(); respStream.Dispose();

                    //HANDLE RESULTS
                    if (rt["d"] != "OK")
                    {
                        //Throw exception, but log it of course
                        throw new Exception(rt["d"]);
                    }
                }
            }

            File.Delete(logFilePath);
        }

        private static string GetComputeURL(string relativeURL)
        {
            String hostURL = Properties.Settings.Default.DevMode ?
                Properties.Resources.ComputeURLLocalHost : Properties.Resources.ComputeURLHost;
            string newURL = (Properties.Settings.Default.DevMode ? "http://" : "https://") + hostURL + relativeURL;
            return newURL;
        }

        #endregion

        /// <summary>
        /// Main creates this folder hidden, DownloadLatestVersion saves the installer in it and
        /// BeforeExit deletes it.
        /// </summary>
        public static readonly string TempFolderPath = Path.GetTempPath() + "\\ITBInstall";
    }
}
