/*
 * xUnit tests that run CSVHelper end to end. Each conversion writes .dta text into a fresh
 * temporary folder, converts it, and reads the CSV back as lines. Variants are built by string
 * replacement on one sample or by editing a copy of the body config. Tests that check logging read
 * today's log through LoggerTests.TodaysLog.
 */
using System;
using System.Data;
using System.IO;
using Newtonsoft.Json;
using Xunit;

namespace TorlaFen.Utils.Tests
{
    public class CSVHelperTests
    {
        /// <summary>
        /// The sample is read once from the test output folder. Every Replace below must match text
        /// in it, or the variant is the same as the plain sample.
        /// </summary>
        private static readonly string Sample = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "sample.dta"));

        /// <summary>
        /// Converts the given .dta text as a caller does, with the shipped Config or, when
        /// editBody is given, with a copy whose body layout it has changed; returns the CSV's lines.
        /// </summary>
        private static string[] Convert(string dta, Action<DataTable> editBody = null)
        {
            // A new GUID folder on each call keeps the input, the output and any edited config
            // apart between calls.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            CSVHelper helper = new CSVHelper();
            if (editBody != null)
            {
                // _configFile is a folder prefix that file names are appended to directly, which
                // is why the replacement folder gets a trailing separator.
                DataTable body = helper.LoadJsonConfig(helper._configFile + "bodyConfig.json");
                editBody(body);
                File.WriteAllText(Path.Combine(folder, "bodyConfig.json"), JsonConvert.SerializeObject(body));
                // The header config is copied unchanged, because repointing _configFile moves both
                // config files to the new folder.
                File.Copy(helper._configFile + "headerConfig.json", Path.Combine(folder, "headerConfig.json"));
                helper._configFile = folder + Path.DirectorySeparatorChar;
            }
            CSVHelper._dtaInputFile = Path.Combine(folder, "in.dta");
            CSVHelper._csvOutFile = Path.Combine(folder, "out.csv");
            // These are static fields shared by all instances. This works only because the
            // assembly turns off parallel test runs.
            CSVHelper._esaDeviceType = "ESA-1";
            File.WriteAllText(CSVHelper._dtaInputFile, dta);
            helper.ConvertToCSV();
            return File.ReadAllLines(CSVHelper._csvOutFile);
        }

        [Fact]
        public void ConvertToCSVWritesTheReport()
        {
            // The Report Date row is built from today's date in MM/dd/yyyy. Every row has nine
            // fields, eight commas.
            string expected = @"Electrical Safety Test Report,,,,,,,,
Report Date: " + DateTime.Now.ToString("MM/dd/yyyy") + @",,,,,,,,
Calibration Date,03/15/2026,,,,,,,
Test Date,12/01/2026 02:05:09 PM,,,,,,,
Serial Number,SN-4711,,,,,,,
Location,,,,,,,,
Lab 1,,,,,,,,
Bench 2,,,,,,,,
,,,,,,,,
ESA-1 Test Results,,,,,,,,
,,,,,,,,
Test Name,,,,,Value,High Limits,Low Limits,Status
,,,,,,,,
Protective Earth,,,,,,,,
,Earth Bond,,,, ,,,
,,Resistance,,,0.125 Ohm,0.300,0.000,P
Leakage Current,,,,,,,,
,Touch Current,L1,,,0.25 mA,0.500,0.000,P
,,N,,,0.31 mA,0.500,0.000,P
,,,,,,,,
,,,,,,,,
,,,,,,,,
,,,,,,,,
,,,,,,,,
,,,,,,,,
,,,,,,,________,
,,,,,,,Signature,";
            // The expected text is normalized to \n and split, so the comparison goes line by line
            // whatever line endings this source file has. ReadAllLines drops the terminators on
            // the other side.
            Assert.Equal(expected.Replace("\r\n", "\n").Split('\n'), Convert(Sample));
        }

        [Fact]
        public void AMissingHeaderCodeIsLoggedAndItsCellLeftEmpty()
        {
            // Index 4 is the fifth line, the Serial Number row, which keeps its label and gets an
            // empty value.
            string[] report = Convert(Sample.Replace("SERIAL=SN-4711\n", ""));
            Assert.Equal("Serial Number,,,,,,,,", report[4]);
            // The warning names the input path of this call, which is still held in the static
            // field.
            Assert.Contains("WARNING: CreateCSVInput file " + CSVHelper._dtaInputFile + " do not contain Code: SERIAL", LoggerTests.TodaysLog());
        }

        [Fact]
        public void RowsAreLeftOutByIncludeHighLimitAndText()
        {
            // Setting Include to N on body config row 2 drops the Leakage Current heading and also
            // its child L1 row.
            string excluded = string.Join("\n", Convert(Sample, body => body.Rows[2]["Include"] = "N"));
            Assert.DoesNotContain("Leakage Current", excluded);
            Assert.DoesNotContain("L1", excluded);

            // A high limit of INF drops only the Resistance row. The Touch Current row stays
            // unchanged.
            string highLimit = string.Join("\n", Convert(Sample.Replace("0.300,0.000,0.125,-", "INF,0.000,0.125,-")));
            Assert.DoesNotContain("Resistance", highLimit);
            Assert.Contains(",Touch Current,L1,,,0.25 mA,0.500,0.000,P", highLimit);

            // When the group's text no longer matches, the Insulation group heading is dropped,
            // and Resistance then appears on the Earth Bond line of the row above.
            string text = string.Join("\n", Convert(Sample.Replace("Earth Bond", "Insulation")));
            Assert.DoesNotContain("Insulation", text);
            Assert.Contains(",Earth Bond,Resistance,,,0.125 Ohm,0.300,0.000,P", text);
        }

        [Fact]
        public void ATESTAPWithATrailingCommaOrAShortLastGroupKeepsItsResults()
        {
            // A trailing comma after the last group gives output identical to the plain sample.
            Assert.Equal(Convert(Sample), Convert(Sample.Replace("0.31L,-", "0.31L,-,")));
            // A last group without ",-" still keeps its value and limits, but the status field is
            // empty.
            Assert.Contains(",,N,,,0.31 mA,0.500,0.000,", Convert(Sample.Replace("0.31L,-", "0.31L")));
        }

        [Fact]
        public void AValueStartingWithBangIsShownAsXXXX()
        {
            // A leading '!' masks only the value. The limits and status are still shown.
            Assert.Contains(",,N,,,XXXX,0.500,0.000,P", Convert(Sample.Replace("0.31L", "!0.31L")));
        }

        [Fact]
        public void AnUnreadableConfigIsLoggedAndGivesAnEmptyTable()
        {
            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
            Assert.Equal(0, new CSVHelper().LoadJsonConfig(missing).Rows.Count);
            string log = LoggerTests.TodaysLog();
            // Only the text from the last LoadJsonConfig error onward is searched, so older
            // entries in the same day's log cannot satisfy the check.
            Assert.Contains(missing, log.Substring(log.LastIndexOf(" - ERROR: LoadJsonConfig")));
        }
    }
}
