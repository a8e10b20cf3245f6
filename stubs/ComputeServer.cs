// Stand-in for the maker's compute server, which cannot be reached here: an HTTP server on the loopback
// host:port of Resources.ComputeURLLocalHost, where Program goes in DevMode. It serves a setup file and
// that file's version, and stores each error report as a file.
// Usage: mono ComputeServer.exe <setup file> <reports folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using TextBits.Properties;

namespace TextBits.Stubs
{
    public static class ComputeServer
    {
        static void Main(string[] args)
        {
            Start(args[0], args[1]);
            Console.WriteLine("Listening on " + Resources.ComputeURLLocalHost + ", Ctrl+C stops.");
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(string setupPath, string reportsFolder)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://" + Resources.ComputeURLLocalHost + "/");
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                        Answer(listener.GetContext(), setupPath, reportsFolder);
                }
                catch (HttpListenerException) { } // the listener is closed
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Answer(HttpListenerContext context, string setupPath, string reportsFolder)
        {
            string path = context.Request.Url.AbsolutePath;
            byte[] body = new byte[0];
            if (path == Resources.GetLatestVersionURL)
                body = Encoding.UTF8.GetBytes(AssemblyName.GetAssemblyName(setupPath).Version.ToString());
            else if (path == Resources.DownloadApplicationURL)
            {
                context.Response.ContentType = "application/octet-stream";
                body = File.ReadAllBytes(setupPath);
            }
            else if (path == Resources.SendErrorReportURL)
                body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new
                {
                    d = StoreReport(new StreamReader(context.Request.InputStream).ReadToEnd(), reportsFolder)
                }));
            else
                context.Response.StatusCode = 404;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        // "OK" once the report is stored, else why it is not
        private static string StoreReport(string report, string reportsFolder)
        {
            try
            {
                if (!new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(report).ContainsKey("errMessage"))
                    return "The report has no errMessage.";
                File.WriteAllText(Path.Combine(reportsFolder, Guid.NewGuid() + ".json"), report);
                return "OK";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
