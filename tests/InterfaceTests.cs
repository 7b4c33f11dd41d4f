/*
 * Drives Interface end to end the way a calling program does. Each test fills the shared settings
 * and starts a local HTTP server from the stubs folder on a free port. It then calls
 * SetUrlVariables, GetData or Print and checks the returned table and the ref outputs. The print
 * tests use CUPS queues named Kasse and Buero and read the printed result back from PDF files.
 * Dispose kills the server and cancels every queued job, so no test sees another test's jobs.
 */
using System;
using System.Collections;
using System.Drawing.Printing;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using Web_Printer;
using Xunit;

// The tests share Properties.Settings.Default, Global and the CUPS queues.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each test runs Interface as a calling program does, against its own stand-in shop server.
    /// </summary>
    public class InterfaceTests : IDisposable
    {
        /// <summary>
        /// Goes four levels up from the test binaries' folder to the stubs folder, which holds
        /// server.py and shop.json.
        /// </summary>
        private static readonly string Stubs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs");

        /// <summary>
        /// Set by Connect or by the long-invoice test; Dispose kills it if it is still running.
        /// </summary>
        private Process server;
        /// <summary>
        /// These fields hold the outputs of the last Get call, which resets them before each
        /// request so the asserts see only that request's values.
        /// </summary>
        private string Document;
        private bool Error;
        private string MessageHeader;
        private string Message;

        /// <summary>
        /// Starts the server on a free port from a copy of shop.json, where Released false releases no register.
        /// </summary>
        private Interface Connect(string Password = "geheim", bool Released = true)
        {
            // The test works on a temporary copy so that the Released false case can edit the data
            // without touching shop.json.
            string data = Path.GetTempFileName();
            string json = File.ReadAllText(Path.Combine(Stubs, "shop.json"));
            // The replacement is exact text: every "released": true becomes false, and a different
            // spacing in the JSON would leave it unchanged.
            File.WriteAllText(data, Released ? json : json.Replace("\"released\": true", "\"released\": false"));
            int port = FreePort();
            server = Start("python3", Path.Combine(Stubs, "server.py") + " " + port + " " + data);
            // Waits for the server's first line of output before deleting the data file and
            // logging in.
            server.StandardOutput.ReadLine();
            File.Delete(data);
            return Login(port, Password);
        }

        /// <summary>
        /// Fills the shared settings before constructing Interface, in the same order the example
        /// program uses.
        /// </summary>
        private static Interface Login(int Port, string Password)
        {
            Web_Printer.Properties.Settings.Default.URL = "http://127.0.0.1:" + Port + "/";
            Web_Printer.Properties.Settings.Default.Email = "salon@example.com";
            Web_Printer.Properties.Settings.Default.Password = Password;
            return new Interface();
        }

        private static int FreePort()
        {
            // Binding to port 0 makes the OS choose an unused loopback port, which is read back
            // from the endpoint; stopping the listener frees that port for the server.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private Hashtable Get(Interface web, Interface.RequestType Type)
        {
            // Resets the outputs so that a value left from an earlier call cannot pass an assert.
            Document = string.Empty;
            Error = false;
            MessageHeader = string.Empty;
            Message = string.Empty;
            return web.GetData(Type, ref Document, ref Error, ref MessageHeader, ref Message);
        }

        private static Process Start(string Command, string Arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(Command, Arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            return Process.Start(info);
        }

        private static string Run(string Command, string Arguments)
        {
            using (Process process = Start(Command, Arguments))
            {
                // ReadToEnd returns once the command closes its output, so callers get the full
                // text of short commands such as lpstat.
                return process.StandardOutput.ReadToEnd();
            }
        }

        private Interface ConnectAndGetInvoice()
        {
            // Sets the target printer first, then loads register 1's invoice 17, so that Print has
            // a document.
            Global.Standarddrucker = "Kasse";
            Interface web = Connect();
            web.SetUrlVariables("cashregister", "1");
            Get(web, Interface.RequestType.GetInvoice);
            return web;
        }

        public void Dispose()
        {
            if (server != null && !server.HasExited) server.Kill();
            // Cancels every job on every queue, because the queues are shared by all tests.
            Run("cancel", "-a");
        }

        [Fact]
        public void SetUrlVariablesRefusesEmptyOrBlankKey()
        {
            // Needs no server: empty and all-space keys are expected to be refused, while a key
            // and value padded with spaces are accepted, and the invoice test relies on that
            // padded pair still selecting register 1.
            Interface web = new Interface();
            Assert.False(web.SetUrlVariables("", "1"));
            Assert.False(web.SetUrlVariables("   ", "1"));
            Assert.True(web.SetUrlVariables(" cashregister ", " 1 "));
        }

        [Fact]
        public void CheckServerConnectionReachesTheServer()
        {
            Interface web = Connect();
            Get(web, Interface.RequestType.CheckServerConnection);
            Assert.False(Error);
            Assert.Contains("[MSG-00]", Document);
        }

        [Fact]
        public void CheckUserLoginDataGivesTheSalon()
        {
            Interface web = Connect();
            // Uses the GetData overload without ref outputs; the salon name is expected under the
            // key salon.
            Assert.Equal("Salon Haarscharf", web.GetData(Interface.RequestType.CheckUserLoginData)["salon"]);
        }

        [Fact]
        public void CashregisterListShowsReleasedRegistersAndTheirAutoprint()
        {
            Interface web = Connect();
            Hashtable data = Get(web, Interface.RequestType.GetAllCaschregisterFromSalon);
            Assert.Single(data);
            // Each register is one entry, keyed cashregister_ plus a three-digit index and valued
            // id;name;autoprint. The trailing 0 is autoprint off, and after
            // SetCashregisterWebPrinterStatus with autoprint=1 the same entry is expected to end
            // in 1.
            Assert.Equal("1;Kasse Empfang;0", data["cashregister_000"]);

            web.SetUrlVariables("cashregister", "1");
            web.SetUrlVariables("autoprint", "1");
            Get(web, Interface.RequestType.SetCashregisterWebPrinterStatus);
            Assert.False(Error);
            Assert.Equal("1;Kasse Empfang;1", Get(web, Interface.RequestType.GetAllCaschregisterFromSalon)["cashregister_000"]);
        }

        [Fact]
        public void InvoiceCountersMoveWhatGetInvoiceGives()
        {
            Interface web = Connect();
            web.SetUrlVariables(" cashregister ", " 1 ");
            Hashtable data = Get(web, Interface.RequestType.GetInvoice);
            // Register 1 starts at invoice 17 with print_number 1 and cancellation_print_number 0.
            Assert.Equal(new object[] { "17", "1", "0" }, new object[] { data["invoice"], data["print_number"], data["cancellation_print_number"] });

            // invoice=17 stays set for every later counter call, because variables persist until a
            // reset. Reducing its page number drops 17, so GetInvoice then offers 18.
            web.SetUrlVariables("invoice", "17");
            Get(web, Interface.RequestType.ReduceInvoicePageNumber);
            Assert.Equal("18", Get(web, Interface.RequestType.GetInvoice)["invoice"]);

            // Expanding the cancellation count brings 17 back with the counters 0 and 1; the
            // reduce-and-expand pair below moves them back to 1 and 0.
            Get(web, Interface.RequestType.ExpandCancellationPageNumber);
            data = Get(web, Interface.RequestType.GetInvoice);
            Assert.Equal(new object[] { "17", "0", "1" }, new object[] { data["invoice"], data["print_number"], data["cancellation_print_number"] });

            Get(web, Interface.RequestType.ReduceCancellationPageNumber);
            Get(web, Interface.RequestType.ExpandInvoicePageNumber);
            data = Get(web, Interface.RequestType.GetInvoice);
            Assert.Equal(new object[] { "17", "1", "0" }, new object[] { data["invoice"], data["print_number"], data["cancellation_print_number"] });
        }

        [Fact]
        public void LongInvoiceKeepsTheEntriesPastItsFirst500Characters()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            // Places the values inside an HTML comment after 500 characters of filler, so the
            // parse must read past the page's first 500 characters.
            File.WriteAllText(Path.Combine(folder, "index.html"), "<html><body>" + new string('-', 500) + "<!-- [MSG-00][invoice:17][print_number:1] --></body></html>");
            int port = FreePort();
            // Serves the folder with Python's built-in static server instead of server.py; -u
            // unbuffers its output so that the ReadLine below gets the startup line.
            server = Start("python3", "-u -m http.server " + port + " --bind 127.0.0.1 --directory " + folder);
            server.StandardOutput.ReadLine();
            Hashtable data = Get(Login(port, "geheim"), Interface.RequestType.GetInvoice);
            Directory.Delete(folder, true);
            Assert.Equal("1", data["print_number"]);
        }

        [Fact]
        public void DayReportCountersMoveWhatGetDayReportGives()
        {
            Interface web = Connect();
            web.SetUrlVariables("cashregister", "1");
            Hashtable data = Get(web, Interface.RequestType.GetDayReport);
            // Register 1's day report is number 5 with print_number 1.
            Assert.Equal(new object[] { "5", "1" }, new object[] { data["dayreport"], data["print_number"] });

            web.SetUrlVariables("dayreport", "5");
            // After day report 5 is reduced, GetDayReport is expected to return an empty table
            // without setting Error.
            Get(web, Interface.RequestType.ReduceDayReportPageNumber);
            Assert.Empty(Get(web, Interface.RequestType.GetDayReport));
            Assert.False(Error);

            Get(web, Interface.RequestType.ExpandDayReportPageNumber);
            Assert.Equal("1", Get(web, Interface.RequestType.GetDayReport)["print_number"]);
        }

        [Fact]
        public void ErrorMessageIsSentAndCancelled()
        {
            Interface web = Connect();
            web.SetUrlVariables("emsg", "Papier leer");
            Get(web, Interface.RequestType.SendErrorMsg);
            Assert.False(Error);
            // Reads the line the server prints for the message; Connect has already consumed the
            // server's first line.
            Assert.Equal("error message from Salon Haarscharf: Papier leer", server.StandardOutput.ReadLine());
            // Reset drops emsg, so the cancel request is sent without it.
            web.ResetUrlVariables();
            Get(web, Interface.RequestType.SendErrorMsgReset);
            Assert.False(Error);
            Assert.Equal("error message from Salon Haarscharf cancelled", server.StandardOutput.ReadLine());
        }

        [Fact]
        public void WrongPasswordIsDenied()
        {
            // Only the password changes, but that changes the MD5 login key built from email and
            // password, so the server finds no login.
            Interface web = Connect("falsch");
            Assert.Empty(Get(web, Interface.RequestType.CheckUserLoginData));
            Assert.Equal("Zugriff verweigert", MessageHeader);
            Assert.StartsWith("Ihre Zugangsdaten sind fehlerhaft", Message);
        }

        [Fact]
        public void NoReleasedCashregisterIsAnError()
        {
            // With the register unreleased, the list comes back empty and, unlike an empty
            // invoice, sets Error with the header Registrierkasse.
            Interface web = Connect("geheim", false);
            Assert.Empty(Get(web, Interface.RequestType.GetAllCaschregisterFromSalon));
            Assert.True(Error);
            Assert.Equal("Registrierkasse", MessageHeader);
        }

        [Fact]
        public void NoInvoiceGivesEmptyTableWithoutError()
        {
            Interface web = Connect();
            // Register 2 has no invoice, which is expected to give an empty table without an
            // error.
            web.SetUrlVariables("cashregister", "2");
            Assert.Empty(Get(web, Interface.RequestType.GetInvoice));
            Assert.False(Error);
        }

        [Fact]
        public void ResetUrlVariablesDropsTheParameters()
        {
            Interface web = Connect();
            web.SetUrlVariables("cashregister", "1");
            Assert.NotEmpty(Get(web, Interface.RequestType.GetInvoice));
            // After the reset, GetInvoice goes out without cashregister, and the expected header
            // reports missing parameters.
            web.ResetUrlVariables();
            Assert.Empty(Get(web, Interface.RequestType.GetInvoice));
            Assert.True(Error);
            Assert.Equal("Interner Fehler - Fehlende Parameter", MessageHeader);
        }

        [Fact]
        public void NoServerIsATimeout()
        {
            // ServerConnection is a static shared by all tests, so it starts at Connected to show
            // that the failed request itself switches it to Waith.
            Global.ServerConnection = Global.Connection.Connected;
            // No server is started on this port, so nothing answers.
            Interface web = Login(FreePort(), "geheim");
            Get(web, Interface.RequestType.CheckServerConnection);
            Assert.True(Error);
            Assert.Equal("Timeout", MessageHeader);
            Assert.Equal(Global.Connection.Waith, Global.ServerConnection);
        }

        [Fact]
        public void PrintSwitchesToTheConfiguredPrinterAndPrintsTheInvoice()
        {
            // Makes Buero the CUPS default, so the test can see Print switch the default to the
            // configured printer Kasse.
            Run("lpadmin", "-d Buero");
            // Mono reads the default printer again only when the printers are listed.
            Assert.Contains("Buero", PrinterSettings.InstalledPrinters.Cast<string>());
            Interface web = ConnectAndGetInvoice();
            // Taken before printing, so only PDFs written by this print are read.
            DateTime start = DateTime.Now;
            Assert.Equal(Interface.PrintStatusValue.PrintOk, web.Print());
            Assert.Contains("Kasse", Run("lpstat", "-d"));

            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
            string text = string.Empty;
            // Polls up to 100 times at 200 ms, about 20 seconds, rereading every PDF written since
            // the start until the text holds the invoice heading.
            for (int i = 0; i < 100 && text.IndexOf("Rechnung Nr. 17") == -1; i++)
            {
                Thread.Sleep(200);
                foreach (string pdf in Directory.Exists(folder) ? Directory.GetFiles(folder, "*.pdf") : new string[0])
                {
                    if (File.GetLastWriteTime(pdf) >= start) text += Run("pdftotext", pdf + " -");
                }
            }
            Assert.Contains("Rechnung Nr. 17", text);
        }

        [Fact]
        public void WaitingJobBlocksPrinting()
        {
            Interface web = ConnectAndGetInvoice();
            // -H hold keeps the job waiting on Kasse. Print is expected to refuse with
            // OpenPrintJobs and leave the listing of all jobs exactly as it was.
            Run("lp", "-d Kasse -H hold " + Path.Combine(Stubs, "shop.json"));
            string jobs = Run("lpstat", "-W all -o");
            Assert.Equal(Interface.PrintStatusValue.OpenPrintJobs, web.Print());
            Assert.Equal(jobs, Run("lpstat", "-W all -o"));
        }

        [Fact]
        public void PrintWithoutDocumentPrintsNothing()
        {
            Global.Standarddrucker = "Kasse";
            // A fresh Interface has fetched nothing, so Print has no document.
            Assert.Equal(Interface.PrintStatusValue.NoDocument, new Interface().Print());
        }

        [Fact]
        public void PrintWithoutPageSetupKeyIsAnInternetExplorerError()
        {
            Interface web = ConnectAndGetInvoice();
            // Deleted after the invoice is loaded; without this key, Print is expected to report
            // InternetExplorerError.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Internet Explorer\PageSetup");
            Assert.Equal(Interface.PrintStatusValue.InternetExplorerError, web.Print());
        }
    }
}
