/*
 * Tests for Logger's two files in the user's LocalApplicationData Selmetra/Converter folder: a log
 * named for the day, and a file holding the last input path. The assembly attribute turns off
 * parallel runs because these tests, and the others that read the same log or set CSVHelper's
 * static fields, share that state.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorlaFen.Utils.Tests
{
    public class LoggerTests
    {
        private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Selmetra", "Converter");

        /// <summary>
        /// Today's log as Logger names it (empty before the day's first line), for the tests that look
        /// for what a job logged.
        /// </summary>
        internal static string TodaysLog()
        {
            // The name uses the current culture's full day and month names, so it must be
            // formatted the same way Logger formats it.
            string log = Path.Combine(Folder, "Log_" + DateTime.Now.ToString("dddd, dd MMMM yyyy") + ".txt");
            // A missing file gives an empty string, so callers can take its length as a starting
            // offset.
            return File.Exists(log) ? File.ReadAllText(log) : string.Empty;
        }

        [Fact]
        public void LoggingAppendsTheLevelAndMessageToTodaysFile()
        {
            string message = "logger test " + Guid.NewGuid();
            Logger.Logging(message, Logger.errorType.WARNING);
            Assert.Contains(" - WARNING: " + message + Environment.NewLine, TodaysLog());
        }

        [Fact]
        public void TheLastInputPathReplacesTheOneBefore()
        {
            // Deleting the file first makes ReadDataFromFile return its "File not exist" text.
            File.Delete(Path.Combine(Folder, "input.txt"));
            Assert.Equal("File not exist", Logger.ReadDataFromFile());

            Logger.ClearAndWriteDataToFile("/data/first run.dta");
            Logger.ClearAndWriteDataToFile("/data/second.dta");
            // The second write replaces the first completely. The stored text ends with a newline.
            Assert.Equal("/data/second.dta" + Environment.NewLine, Logger.ReadDataFromFile());
        }
    }
}
