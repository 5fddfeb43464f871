/*
 * Fills static fields from arguments shaped /name:value. The name is matched without regard to
 * case, and everything after the first colon is kept as the value. Other arguments and unknown
 * names are skipped, fields that are not given keep their defaults, and a later repeat of a name
 * overwrites an earlier one.
 */
namespace SelvoNia.Utils
{
    using System;

    /// <summary>
    /// The session's parameters, read from arguments of the form /Name:value (names as the
    /// properties, case ignored).
    /// </summary>
    class CommandLineParser
    {
        public static string SessionId = string.Empty;
        public static string Source = string.Empty;
        public static string Context = string.Empty;
        public static string CC = string.Empty;
        public static string LC = string.Empty;
        // Seconds; CCUxUtil multiplies it by 1000.
        public static int Timeout = 600;

        public static void Parse(string[] args)
        {
            foreach (string arg in args)
            {
                // Only the first colon splits the argument: /source:c:\x gives the name source and
                // the value c:\x.
                int colon = arg.IndexOf(':');
                if (!arg.StartsWith("/") || colon < 0)
                {
                    continue;
                }
                // An argument of just /: gives an empty name, which matches no case.
                string name = arg.Substring(1, colon - 1).ToLowerInvariant();
                string value = arg.Substring(colon + 1);
                switch (name)
                {
                    case "sessionid":
                        SessionId = value;
                        break;
                    case "source":
                        Source = value;
                        break;
                    case "context":
                        Context = value;
                        break;
                    case "cc":
                        CC = value;
                        break;
                    case "lc":
                        LC = value;
                        break;
                    case "timeout":
                        // Convert.ToInt32 throws on text that is not an integer, and nothing in
                        // Parse catches it.
                        Timeout = Convert.ToInt32(value);
                        break;
                }
            }
        }
    }
}
