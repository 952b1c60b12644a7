/*
 * Stand-in for the host SDK's console and error log (namespace Crestron.SimplSharp). Both write to the
 * process console. A control system answers "soaprequest getversion" with its firmware version in a SOAP
 * body; here that version comes from the setting CONTROL_SYSTEM_VERSION (environment), default 4.14.0.0.
 */
using System;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }

        /// <summary>
        /// Runs a console command of the control system; only the version request is known here, any
        /// other command is refused with false and an error text.
        /// </summary>
        public static bool SendControlSystemCommand(string command, ref string response)
        {
            if ((command ?? string.Empty).Trim().ToLowerInvariant() != "soaprequest getversion")
            {
                response = "Bad or Incomplete Command";
                return false;
            }
            string version = Environment.GetEnvironmentVariable("CONTROL_SYSTEM_VERSION");
            response = "<SOAP-ENV:Envelope><SOAP-ENV:Body><MD_Version>"
                + (string.IsNullOrWhiteSpace(version) ? "4.14.0.0" : version.Trim())
                + "</MD_Version></SOAP-ENV:Body></SOAP-ENV:Envelope>";
            return true;
        }
    }

    public static class ErrorLog
    {
        public static void Error(string message)
        {
            Console.Error.WriteLine("Error: " + message);
        }

        public static void Exception(string message, Exception ex)
        {
            Console.Error.WriteLine("Exception: " + message + " : " + ex);
        }
    }
}
