/*
 * Runs a sequence of steps given on the command line against one Interface. The first four
 * arguments fill the shared settings and the printer name before the Interface is created. Each
 * later argument is handled in order as one step. Variables set by a NAME=VALUE step stay in
 * effect for every later request until a reset step, so the order of the steps decides which
 * parameters each request carries.
 */
using System;
using System.Collections;
using Web_Printer;

namespace Example
{
    /// <summary>
    /// Example.exe URL EMAIL PASSWORD PRINTER STEP...
    /// A step is NAME=VALUE (SetUrlVariables), reset (ResetUrlVariables), Print, or a RequestType name (GetData).
    /// </summary>
    class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Web_Printer.Properties.Settings.Default.URL = args[0];
            Web_Printer.Properties.Settings.Default.Email = args[1];
            Web_Printer.Properties.Settings.Default.Password = args[2];
            Global.Standarddrucker = args[3];

            Interface web = new Interface();
            for (int i = 4; i < args.Length; i++)
            {
                string step = args[i];
                // Filled by Enum.TryParse below, which matches case-sensitively and also accepts a
                // numeric string, so "getinvoice" is an unknown step while "3" runs the
                // RequestType whose value is 3.
                Interface.RequestType Type;
                if (step.IndexOf('=') > -1)
                {
                    // Splits at the first '=' only, so a value may itself contain '='; for example
                    // "emsg=a=b" gives the key "emsg" and the value "a=b".
                    string[] pair = step.Split(new char[] { '=' }, 2);
                    if (!web.SetUrlVariables(pair[0], pair[1]))
                    {
                        Console.WriteLine("SetUrlVariables refused: " + step);
                    }
                }
                else if (step == "reset")
                {
                    web.ResetUrlVariables();
                }
                else if (step == "Print")
                {
                    Console.WriteLine("Print: " + web.Print());
                }
                else if (Enum.TryParse(step, out Type))
                {
                    string Document = string.Empty;
                    bool Error = false;
                    string MessageHeader = string.Empty;
                    string Message = string.Empty;
                    Hashtable Data = web.GetData(Type, ref Document, ref Error, ref MessageHeader, ref Message);

                    Console.WriteLine(step + ": Error=" + Error + " MessageHeader=" + MessageHeader + " Message=" + Message + " ServerConnection=" + Global.ServerConnection);
                    foreach (DictionaryEntry entry in Data)
                    {
                        Console.WriteLine("    " + entry.Key + " = " + entry.Value);
                    }
                }
                else
                {
                    Console.WriteLine("Unknown step: " + step);
                }
            }
        }
    }
}
