// Stand-in for the operating system's telephony (TAPI), which cannot be had here: the data modem lines are
// the serial ports named in the environment variable SERVLINK_MODEM_LINES, separated by ';'
// (for example "/dev/ttyUSB0;/tmp/servlink/modem"). Dialing is done by SharedSerialClient with AT commands.
using System;

namespace Obtanix.Servlink.Telephone
{
    public static class TapiManager
    {
        public const string ModemLinesVariable = "SERVLINK_MODEM_LINES";

        /// <summary>The line names (serial port paths of the modems); empty when the variable is not set.</summary>
        public static string[] GetDataModemLineNames()
        {
            string value = Environment.GetEnvironmentVariable(ModemLinesVariable);
            if (String.IsNullOrWhiteSpace(value))
                return new string[0];
            return value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
    }
}
