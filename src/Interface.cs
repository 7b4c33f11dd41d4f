/*
 * Talks to a web server through a hidden WebBrowser control and prints what it loads. GetData
 * builds a GET URL from stored settings, a cached login key, caller-set variables and a command
 * for the request type. It waits for the page, checks the answer for status codes and parses it
 * into a Hashtable. Print sets the Internet Explorer page setup in the registry, makes the
 * configured printer the default, refuses while that printer has queued jobs, and prints whatever
 * document the shared browser holds. Variables set with SetUrlVariables are sent with every later
 * request until ResetUrlVariables clears them.
 */
using System;
using System.Windows.Forms;
using System.Collections;
using System.Management;
using Microsoft.Win32;
using System.Drawing.Printing;
using System.Runtime.InteropServices;

//refer  System.Management
namespace Web_Printer
{
    public class Interface
    {
        /// <summary>
        /// Result of Print, which checks in a fixed order: registry page setup, then printer, then
        /// open jobs, then document length; the first failing check decides the value.
        /// </summary>
        public enum PrintStatusValue
        {
            NoDocument = 0,
            PrinterNotFound = 1,
            OpenPrintJobs = 2,
            PrintOk = 3,
            InternetExplorerError = 4
        }


        /// <summary>
        /// Selects the command parameter GetData appends; CheckUserLoginData and SendErrorMsg add
        /// none, so their request carries only the login key, the URL variables and the time.
        /// </summary>
        public enum RequestType
        {
            CheckServerConnection = 0,
            CheckUserLoginData = 1,
            GetAllCaschregisterFromSalon = 2,
            
            SetCashregisterWebPrinterStatus = 3,
            GetInvoice = 4,
            ReduceInvoicePageNumber = 5,
            ExpandInvoicePageNumber = 6,
            ReduceCancellationPageNumber = 7,
            ExpandCancellationPageNumber = 8,
            GetDayReport = 9,
            ReduceDayReportPageNumber = 10,
            ExpandDayReportPageNumber = 11,
            SendErrorMsg = 12,
            SendErrorMsgReset = 13

        }

        // Codes, die vom Server zurückgegeben werden können.
        // Da die Antwort kein korrekter XHTML ist, wird der String auf einen Teilstring mit CODE durchsucht,
        // insbesondere weil eine Ausgabe mehrere Codes enthalten kann.
        private const string CODE_OK = @"[MSG-00]";
        private const string CODE_ACCES_DENIED1 = @"[MSG-02]"; // Falsches Password/Email 
        private const string CODE_NO_CASHREGISTER_RELEASED = @"[MSG-03]";
        private const string CODE_NO_INVOICE = @"[MSG-04]";
        private const string CODE_MISSING_PARAMERS = @"[MSG-05]";
        private const string CODE_NO_DAYREPORT = @"[MSG-06]";

        /// <summary>
        /// MSG-07 and MSG-08 lead to the same message in GetData; MSG-02 is checked first and gets
        /// its own text.
        /// </summary>
        private const string CODE_ACCES_DENIED2 = @"[MSG-07]";
        private const string CODE_ACCES_DENIED3 = @"[MSG-08]";

        /// <summary>
        /// Changes the system default printer by name; checkPrinter calls it when the default
        /// differs from Global.Standarddrucker.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool SetDefaultPrinter(string Name);

        /// <summary>
        /// One browser serves every request and the printing, so Print depends on what the last
        /// navigation left in it.
        /// </summary>
        private WebBrowser wb;

        /// <summary>
        /// Null until the first SetUrlVariables call; GetData then appends every entry as a
        /// parameter.
        /// </summary>
        private Hashtable urlVars;

        public Interface()
        {
            wb = new WebBrowser();
        }

        public void ResetUrlVariables()
        {
            urlVars = null;
        }

        /// <summary>
        /// Both key and value are trimmed, and a key that is empty after trimming is rejected with
        /// false. A repeated key overwrites its old value, so each key is sent once. A null key or
        /// value throws on Trim.
        /// </summary>
        public bool SetUrlVariables(string Key, string Value)
        {
            Key = Key.Trim();
            if (Key == "") return false;
            Value = Value.Trim();
            if (urlVars == null)
            {
                urlVars = new Hashtable();
            }

            if (urlVars.ContainsKey(Key))
            {
                urlVars[Key] = Value;
            }
            else
            {
                urlVars.Add(Key, Value);
            }
            return true;
        }

        /// <summary>
        /// Cached together with url for the life of this instance; once both are set, later changes
        /// to the stored settings are not picked up.
        /// </summary>
        private string loginKey = string.Empty;
        private string url = string.Empty;

        /// <summary>
        /// Discards the document and error details, so a failed request looks like an empty result
        /// to the caller.
        /// </summary>
        public Hashtable GetData(RequestType Type)
        {
            string Document = string.Empty;
            bool Error = false;
            string MessageHeader = string.Empty;
            string Message = string.Empty;

            return GetData(Type, ref Document, ref Error, ref MessageHeader, ref Message);
        }

        public Hashtable GetData(RequestType Type, ref string Document, ref bool Error, ref string MessageHeader, ref string Message)
        {
            string Email;
            string Password;
            Hashtable Data = new Hashtable();

            if (loginKey == string.Empty || url == string.Empty)
            {
                Email = Web_Printer.Properties.Settings.Default.Email.Trim();
                Password = Web_Printer.Properties.Settings.Default.Password.Trim();
                if (Email.Length > 6 && Password.Length > 3 && Email.IndexOf('@') > -1 && Email.IndexOf('.') > -1)
                {
                    loginKey = Global.CreateLoginKey(Email, Password);
                }

                url = Web_Printer.Properties.Settings.Default.URL + "?loginkey=" + loginKey;
            }

            string put = "";

            if (urlVars != null)
            {
                // Values are appended without URL encoding, and Hashtable enumeration order is
                // unspecified, so parameter order can vary.
                foreach (DictionaryEntry element in urlVars)
                {
                    put += "&" + element.Key + "=" + element.Value;
                }
            }

            switch (Type)
            {
                case RequestType.CheckServerConnection:
                    put += "&test_connection=1";
                    break;
                case RequestType.GetAllCaschregisterFromSalon:
                    put += "&command=get_cash_registers";
                    break;
                case RequestType.SetCashregisterWebPrinterStatus:
                    put += "&command=set_autoprint";
                    break;
                case RequestType.GetInvoice:
                    put += "&command=get_invoice";
                    break;
                case RequestType.ReduceInvoicePageNumber:
                    put += "&command=reduce_invoice_print_Number";
                    break;
                case RequestType.ReduceCancellationPageNumber:
                    put += "&command=reduce_cancelled_invoice_print_number";
                    break;
                case RequestType.GetDayReport:
                    put += "&command=get_day_report";
                    break;
                case RequestType.ReduceDayReportPageNumber:
                    put += "&command=reduce_dayreport_print_number";
                    break;
                case RequestType.ExpandInvoicePageNumber:
                    put += "&command=expand_invoice_print_number";
                    break;
                case RequestType.ExpandCancellationPageNumber:
                    put += "&command=expand_cancellation_print_number";
                    break;
                case RequestType.ExpandDayReportPageNumber:
                    put += "&command=expand_dayreport_print_number";
                    break;

                case RequestType.SendErrorMsgReset:
                    put += "&command=cancel_emsg";
                    break;
            }
            // The current UTC time gives each request a distinct URL.
            Uri uri = new Uri(url + put + "&Time=" + DateTime.Now.ToUniversalTime(), true);
            wb.Url = uri;
            wb.Navigate(uri);

            // 300 passes of at least 10 ms each give a wait of at least about 3 seconds. DoEvents
            // lets the browser process its messages meanwhile, because the control cannot load
            // while the thread only sleeps.
            int N = 300;
            while (wb.ReadyState != WebBrowserReadyState.Complete)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);

                N--;
                if (N < 1)
                {
                    // On timeout the connection state in Global is changed as well, and an empty
                    // Hashtable is returned.
                    Error = true;
                    MessageHeader = "Timeout";
                    Message = "Der Server ist nicht erreichbar oder antwortet nicht. Bitte prüfen Sie Ihre Internetverbindung";
                    Global.ServerConnection = Global.Connection.Waith;
                    return Data;
                }
            }
            Document = wb.DocumentText;

            // Navigation is started after the text is copied, so the answer is already held in
            // Document.
            wb.Navigate(new Uri("about:blank"));
            // Fehler prüfen
            // kleinste gültige Antwort 
            if (Document.Length < 12)
            {
                Error = true;
                MessageHeader = @"Übertragungsfehler";
                Message = @"Beim Empfang der Daten ist ein Fehler aufgetreten. Bitte überprüfen Sie Ihre Internetverbindung.";
                return Data;
            }

            // An answer without the end of an HTML comment is treated as broken, whatever else it
            // contains.
            if (Document.IndexOf("-->") == -1)
            {
                Error = true;
                MessageHeader = @"Übertragungsfehler";
                Message = @"Beim Empfang der Daten ist ein Fehler aufgetreten. Bitte überprüfen Sie Ihre Internetverbindung.";
                return Data;
            }

            string trim;

            // Status codes are searched only in the first 500 characters. A code placed later in a
            // long answer is not recognised. Invoice and day report entries are read from the whole
            // document.
            if (Document.Length > 500)
            {
                trim = Document.Substring(0, 500);
            }
            else
            {
                trim = Document;
            }

            // Error codes are examined only when no OK code is present in the first 500
            // characters. Example: "[MSG-00][MSG-04]" skips them all and goes on to parsing.
            if (trim.IndexOf(CODE_OK) == -1)
            {
                if (trim.IndexOf(CODE_ACCES_DENIED1) > -1)
                {
                    Error = true;
                    MessageHeader = @"Zugriff verweigert";
                    Message = @"Ihre Zugangsdaten sind fehlerhaft. Bitte geben Sie Ihr Passwort und Ihre Emailadresse erneut ein.";
                    return Data;
                }

                if (trim.IndexOf(CODE_ACCES_DENIED2) > -1)
                {
                    Error = true;
                    MessageHeader = @"Zugriff verweigert";
                    Message = @"Bitte prüfen Sie Ihre Zugangsdaten";
                    return Data;
                }
                if (trim.IndexOf(CODE_ACCES_DENIED3) > -1)
                {
                    Error = true;
                    MessageHeader = @"Zugriff verweigert";
                    Message = @"Bitte prüfen Sie Ihre Zugangsdaten";
                    return Data;
                }

                if (trim.IndexOf(CODE_NO_CASHREGISTER_RELEASED) > -1)
                {
                    Error = true;
                    MessageHeader = @"Registrierkasse";
                    Message = @"Es sind keine aktiven Registrierkassen vorhanden. Aktivieren Sie auf WeltaRix eine Registrierkasse.";
                    return Data;
                }

                // No invoice or no day report is a normal outcome: the Hashtable is empty and
                // Error stays false.
                if (trim.IndexOf(CODE_NO_INVOICE) > -1)
                {
                    return Data;
                }

                if (trim.IndexOf(CODE_NO_DAYREPORT) > -1)
                {
                    return Data;
                }

                // An answer with neither an OK code nor any known code falls through to the
                // parsing below.
                if (trim.IndexOf(CODE_MISSING_PARAMERS) > -1)
                {
                    Error = true;
                    MessageHeader = @"Interner Fehler - Fehlende Parameter";
                    Message = @"Ein interner Fehler ist aufgetreten. Wenn dieser Fehler wiederholt auftritt, wenden Sie sich bitte an WeltaRix-Service-Team.";
                    return Data;
                }
            }

            switch (Type)
            {
                case RequestType.CheckServerConnection:
                    // nothing to do
                    break;
                case RequestType.CheckUserLoginData:
                    // Without "[salon:" in the first 500 characters the Hashtable stays empty and
                    // no error is raised.
                    if (trim.IndexOf("[salon:") > -1)
                    {
                        try
                        {
                            // Any exception from reading the first value, for example when the
                            // list is empty, is reported as access denied.
                            Data.Add("salon", Global.GetValues(trim, ":", "]")[0]);
                        }
                        catch
                        {

                            Error = true;
                            MessageHeader = @"Zugriff verweigert";
                            Message = @"Bitte wenden Sie sich an Ihr WeltaRix-Service-Team.";
                            return Data;
                        }
                    }

                    break;
                case RequestType.GetAllCaschregisterFromSalon:
                    {
                        // Only the first 500 characters are searched, so cash registers listed
                        // beyond them are lost.
                        System.Collections.Generic.List<string> cashregisters = Global.GetValues(trim, "{", "}");
                        for (int i = 0; i < cashregisters.Count; i++)
                        {
                            try
                            {
                                // Keys are numbered in list order with three digits: index 0 gives
                                // "cashregister_000" and index 12 gives "cashregister_012"; from
                                // 1000 on the key has four digits.
                                Data.Add("cashregister_" + i.ToString("000"), cashregisters[i]);

                            }
                            catch
                            {
                            }
                        }
                    }
                    break;
                case RequestType.SetCashregisterWebPrinterStatus:
                    // nothing to do
                    break;
                case RequestType.GetInvoice:
                case RequestType.GetDayReport:
                    // Unlike the other cases, entries are taken from the whole document rather
                    // than the first 500 characters.
                    System.Collections.Generic.List<string> entries = Global.GetValues(Document);
                    for (int i = 0; i < entries.Count; i++)
                    {
                        try
                        {
                            // Entries are split at the first ':' into key and value, so the value
                            // keeps any further ':'. Entries without a ':' and duplicate keys throw,
                            // and are silently skipped.
                            string[] pair = entries[i].Split(new char[] { ':' }, 2);
                            Data.Add(pair[0], pair[1]);
                        }
                        catch
                        {
                        }
                    }
                    break;
            }

            return Data;
        }

        public PrintStatusValue Print()
        {
            bool error = false;

            try
            {
                // Empty header and footer and zero margins are written under the current user,
                // before printing, so that the browser prints with this page setup.
                string PageSetupRegistry = "Software\\Microsoft\\Internet Explorer\\PageSetup";

                // Kopf-/Fußzeile und Ränder der Seiteneinrichtung zurücksetzen
                RegistryKey regSubKey = Registry.CurrentUser.OpenSubKey(PageSetupRegistry, true);
                // OpenSubKey returns null when the key is missing, so the first SetValue then
                // throws and the catch records the failure.
                regSubKey.SetValue("footer", "");
                regSubKey.SetValue("header", "");
                regSubKey.SetValue("margin_bottom", 0);
                regSubKey.SetValue("margin_left", 0);
                regSubKey.SetValue("margin_right", 0);
                regSubKey.SetValue("margin_top", 0);

                regSubKey.Close();
            }
            catch
            {
                error = true;
            }

            // One retry with the second path; if it fails as well, printing is abandoned before
            // any printer check.
            if (error)
            {
                error = false;
                try
                {
                    string PageSetupRegistry = @"SOFTWARE\Microsoft\Internet Explorer\PageSetup";

                    // Kopf-/Fußzeile und Ränder der Seiteneinrichtung zurücksetzen
                    RegistryKey regSubKey = Registry.CurrentUser.OpenSubKey(PageSetupRegistry, true);
                    regSubKey.SetValue("footer", "");
                    regSubKey.SetValue("header", "");
                    regSubKey.SetValue("margin_bottom", 0);
                    regSubKey.SetValue("margin_left", 0);
                    regSubKey.SetValue("margin_right", 0);
                    regSubKey.SetValue("margin_top", 0);

                    regSubKey.Close();
                }
                catch
                {
                    error = true;
                }
            }
            if (error)
            {
                return PrintStatusValue.InternetExplorerError;
            }

            if (!checkPrinter()) return PrintStatusValue.PrinterNotFound;

            if (!checkPrintJobs()) return PrintStatusValue.OpenPrintJobs;

            // Fewer than 12 characters is the same lower bound GetData uses for a valid answer.
            if (wb.DocumentText.Length < 12) return PrintStatusValue.NoDocument;

            // Printing is started through the browser control and Print returns right away;
            // PrintOk says only that it was started.
            wb.Print();
            return PrintStatusValue.PrintOk;
        }

        private bool checkPrinter()
        {
            try
            {
                // A new PrintDocument uses the current default printer, which is compared with the
                // configured name.
                PrintDocument pd = new PrintDocument();
                if (pd.PrinterSettings.PrinterName != Global.Standarddrucker)
                {
                    SetDefaultPrinter(Global.Standarddrucker);
                }

                // A fresh instance is needed to read the default after SetDefaultPrinter may have
                // changed it; IsValid then says whether that printer exists.
                pd = new PrintDocument();
                if (pd.PrinterSettings.IsValid)
                {
                    return true;
                }
            }
            catch { }
            // Any exception, and an invalid printer, both count as not found.
            return false;
        }

        private bool checkPrintJobs()
        {
            // Lists print jobs on all printers; the loop keeps only those that match the
            // configured printer.
            string sWMIQueryLocal = "SELECT * FROM Win32_PrintJob";

            ManagementObjectSearcher mosearcherLocal = new ManagementObjectSearcher(sWMIQueryLocal);

            ManagementObjectCollection moccollectionLocal = mosearcherLocal.Get();
            int N = 0;
            foreach (ManagementObject mo in moccollectionLocal)
            {
                
                string jobName = mo["Name"].ToString().ToLower();
                string printerName = Global.Standarddrucker.ToLower();

                // Matching is case-insensitive and works in both directions. Example: printer
                // "Bon" matches job name "bon, 5" because the job name contains "bon". An empty
                // printer name is found in every job name, so every job counts.
                if (jobName.IndexOf(printerName) > -1 || printerName.IndexOf(jobName) > -1)
                {
                    N++;
                }
                mo.Dispose();
            }
            moccollectionLocal.Dispose();
            mosearcherLocal.Dispose();
            // True only when the configured printer has no queued job, so Print refuses while even
            // one job is pending.
            return N == 0;
        }
    }
}
