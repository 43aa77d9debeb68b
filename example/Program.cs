/*
 * Command-line entry point that picks an action from its first argument: convert a .dta file with
 * CSVHelper, print the Logger's stored last input path, list serial ports, or send a command over
 * a serial port and print the reply. It returns 0 on success, 2 for an unknown or missing action,
 * and 1 when any step throws.
 */
using System;
using System.Threading;
using TorlaFen.Utils;

namespace TorlaFen.Utils.Example
{
    /// <summary>
    /// The library's example: convert a .dta file, show the last input path, list the serial
    /// ports, or send a command to the analyzer and print its reply.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                // With no arguments the empty string matches no case, so the usage text is printed
                // and 2 is returned.
                switch (args.Length > 0 ? args[0] : string.Empty)
                {
                    case "convert":
                        CSVHelper helper = new CSVHelper();
                        // The paths and device type go into static fields of CSVHelper before
                        // ConvertToCSV is called, so they must be set first; the device type falls
                        // back to an empty string when the fourth argument is absent.
                        CSVHelper._dtaInputFile = args[1];
                        CSVHelper._csvOutFile = args[2];
                        CSVHelper._esaDeviceType = args.Length > 3 ? args[3] : string.Empty;
                        helper.ConvertToCSV();
                        // The input path is recorded only after the conversion returns without
                        // throwing, so "last" shows the most recent input that converted.
                        Logger.ClearAndWriteDataToFile(args[1]);
                        return 0;
                    case "last":
                        Console.Write(Logger.ReadDataFromFile());
                        return 0;
                    case "ports":
                        Console.WriteLine(string.Join(Environment.NewLine, new SerialPortOperations().GetCOMPorts()));
                        return 0;
                    case "send":
                        SerialPortOperations serial = new SerialPortOperations();
                        // The arguments are given in reverse order: args[2] is the command and
                        // args[1] is the port.
                        serial.ExecuteCommand(args[2], args[1]);
                        // The fixed half-second pause gives the device time to answer before the
                        // single read.
                        Thread.Sleep(500);
                        Console.Write(serial.GetResponse(args[1]));
                        serial.ClosePort();
                        return 0;
                    default:
                        Console.Error.WriteLine("usage: convert <input.dta> <output.csv> [device type] | last | ports | send <port> <command>");
                        return 2;
                }
            }
            catch (Exception ex)
            {
                // Too few arguments for an action throw an index exception, which ends up here:
                // its message is printed and 1 is returned.
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
