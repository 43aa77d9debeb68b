/*
 * Keeps two kinds of text files in one per-user folder under local application data: dated log
 * files that grow by one line per call, and a single input file that holds the last value stored.
 * Each method builds the folder path itself and creates the folder when it is absent, so any
 * method may be called first. ClearAndWriteDataToFile writes the input file that ReadDataFromFile
 * reads back, while Logging works on its own.
 */
using System;
using System.IO;

namespace TorlaFen.Utils
{
    /// <summary>
    /// Writes daily log files and stores the last input path, all under
    /// LocalApplicationData\Selmetra\Converter, which each method creates when absent.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Returned by ReadDataFromFile in place of the file contents when the input file is
        /// missing, so callers compare against this text to tell the two cases apart.
        /// </summary>
        private const string ERRORMSG = "File not exist";
        public enum errorType { INFO, ERROR, WARNING, PASS, FAIL }

        public static void Logging(String errorMsg, errorType eType)
        {
            String filePath = String.Empty;
            if (!Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Selmetra\Converter")))
            {
                System.IO.Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Selmetra\Converter"));
            }
            // The name follows the current day in the current culture (weekday name, two-digit
            // day, month name, four-digit year), so each calendar day gets its own file and later
            // calls that day append to it.
            filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Selmetra\Converter") + "\\Log_" + DateTime.Now.ToString("dddd, dd MMMM yyyy") + ".txt";
            if (!File.Exists(filePath))
                File.Create(filePath).Dispose();
            using (StreamWriter sw = File.AppendText(filePath))
            {
                // Each line is the local time, a dash, the level in capitals and the message; a
                // value outside the enum writes nothing, though the file is still created.
                switch (eType)
                {
                    case errorType.PASS: sw.WriteLine(DateTime.Now.ToString() + " - PASS: " + errorMsg); break;
                    case errorType.FAIL: sw.WriteLine(DateTime.Now.ToString() + " - FAIL: " + errorMsg); break;
                    case errorType.ERROR: sw.WriteLine(DateTime.Now.ToString() + " - ERROR: " + errorMsg); break;
                    case errorType.INFO: sw.WriteLine(DateTime.Now.ToString() + " - INFO: " + errorMsg); break;
                    case errorType.WARNING: sw.WriteLine(DateTime.Now.ToString() + " - WARNING: " + errorMsg); break;
                    default: break;
                }
            }
        }

        public static void ClearAndWriteDataToFile(String inputPathText)
        {
            String filePath = String.Empty;
            if (!Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Selmetra\Converter")))
            {
                System.IO.Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Selmetra\Converter"));
            }
            filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Selmetra\Converter") + "\\input.txt";
            if (!File.Exists(filePath))
                File.Create(filePath).Dispose();
            else
            {
                // Truncating first leaves only the newest value in the file rather than a history.
                File.WriteAllText(filePath, String.Empty);
            }
            using (StreamWriter sw = File.AppendText(filePath))
            {
                // WriteLine adds a line terminator, so the text that ReadDataFromFile returns ends
                // with a newline.
                sw.WriteLine(inputPathText);
            }
        }

        public static String ReadDataFromFile()
        {
            String filePath = String.Empty, readText = String.Empty;
            if (!Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Selmetra\Converter")))
            {
                System.IO.Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Selmetra\Converter"));
            }
            filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Selmetra\Converter") + "\\input.txt";
            if (!File.Exists(filePath))
            {
                return ERRORMSG;
            }
            readText = System.IO.File.ReadAllText(filePath);
            return readText;
        }
    }

}
