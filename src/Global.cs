using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Web_Printer
{
    public class Global
    {
        public enum Connection
        {
            Connected = 0,
            Waith = 1
        }

        public static Connection ServerConnection = Connection.Connected;

        // Name des konfigurierten Druckers, wird vom aufrufenden Programm gesetzt.
        public static string Standarddrucker = string.Empty;

        /// <summary>
        /// The key by which the server finds the login: the lower-case hex MD5 of the UTF-8 bytes
        /// of Email + Password.
        /// </summary>
        public static string CreateLoginKey(string Email, string Password)
        {
            byte[] hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(Email + Password));
            StringBuilder key = new StringBuilder();
            foreach (byte b in hash)
            {
                key.Append(b.ToString("x2"));
            }
            return key.ToString();
        }

        public static List<string> GetValues(string Text)
        {
            return GetValues(Text, "[", "]");
        }

        /// <summary>
        /// Every piece of Text between an occurrence of Start and the next End after it, left to
        /// right. Each search goes on after the End just found.
        /// </summary>
        public static List<string> GetValues(string Text, string Start, string End)
        {
            List<string> Values = new List<string>();
            int i = Text.IndexOf(Start);
            while (i > -1)
            {
                i += Start.Length;
                int j = Text.IndexOf(End, i);
                if (j == -1) break;

                Values.Add(Text.Substring(i, j - i));
                i = Text.IndexOf(Start, j + End.Length);
            }
            return Values;
        }
    }
}
