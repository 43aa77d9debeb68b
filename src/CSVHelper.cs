/*
 * Converts a test data file into a CSV report by laying out an Excel worksheet through COM interop
 * and saving it in CSV format. ConvertToCSV runs ReadDTAFile first, which splits the input into
 * header lines kept as "code=value" strings and a body rewritten as XML. It then runs
 * ExportHeadersToCSV, which loads two JSON config tables and hands them to CreateCSV. CreateCSV
 * places header cells at positions given by the config, gathers the body's TEST and TESTAP nodes
 * into a table grouped by component, and writes that table below the header, tracking the row in
 * the static _headerLength. Paths, device type, parse results and lookup maps are static, so every
 * instance shares them and they must be set before a conversion; the constructor resets the header
 * and body lists and rebuilds both maps.
 */
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml;

namespace TorlaFen.Utils
{
    /// <summary>
    /// Because the paths, result lists, maps and row cursor are static, two conversions running at
    /// the same time would read and overwrite the same values.
    /// </summary>
    public class CSVHelper
    {
        #region Variables/Parameters
        /// <summary>
        /// Path the finished workbook is saved to in CSV format in CreateCSV's finally block; it is
        /// also named in the log when conversion fails.
        /// </summary>
        public static string _csvOutFile = string.Empty;
        /// <summary>
        /// Input file read by ReadDTAFile and quoted in missing-code warnings; it must be set
        /// before ConvertToCSV is called.
        /// </summary>
        public static string _dtaInputFile = string.Empty;
        /// <summary>
        /// Trimmed header lines in file order; CreateCSV finds a value by searching these lines for
        /// a code and taking the text after '='.
        /// </summary>
        public static List<string> _dtaHeaderResult = null;
        /// <summary>
        /// Works as the worksheet row cursor: RFIELD_BELOW header rows set it to the last row they
        /// fill, and the body writer then moves it down row by row. The constructor does not reset
        /// it, so when no RFIELD_BELOW row sets it, it keeps its value from the previous
        /// conversion.
        /// </summary>
        public static int _headerLength = 0;
        /// <summary>
        /// Body of the input rewritten as XML by ReadDTAFile; CreateCSV reads the child nodes of
        /// its first child as TEST and TESTAP entries.
        /// </summary>
        private XmlDocument _dtaBodyXML;
        public static List<string> _dtaBodyResult = null;

        /// <summary>
        /// Excel COM objects created at the start of each CreateCSV call and closed and released in
        /// its finally block.
        /// </summary>
        private Application oXL;
        private _Workbook oWB;
        private _Worksheet oSheet;
        /// <summary>
        /// Text placed before " Test Results" in the title row above the results table.
        /// </summary>
        public static string _esaDeviceType = string.Empty;
        /// <summary>
        /// Number of comma-separated values per sub-point in a TESTAP node; CreateCSV uses it to
        /// cut the node's list into one row per group.
        /// </summary>
        public static int _fieldCount = 5;
        /// <summary>
        /// Map from condition codes to description strings, rebuilt by each constructor call.
        /// </summary>
        public static Dictionary<string, string> kvpList = null;
        /// <summary>
        /// Map from the letters found in a measured value to the unit prefix written after the
        /// number; only "L" and "U" change the text, to "mA" and "µA".
        /// </summary>
        public static Dictionary<string, string> units = null;

        /// <summary>
        /// Folder holding headerConfig.json and bodyConfig.json, based on the process's current
        /// directory when the object is created.
        /// </summary>
        public string _configFile = Directory.GetCurrentDirectory() + @"\Config\";

        private object misvalue = System.Reflection.Missing.Value;
        #endregion Variables/Parameters

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public CSVHelper()
        {
            // Assigning new collections to the static fields means a second instance replaces the
            // header and body lines collected through the first.
            kvpList = new Dictionary<string, string>();
            _dtaHeaderResult = new List<string>();
            _dtaBodyResult = new List<string>();
            // Dictionary.Add throws on a duplicate key, so each code can be listed here only once.
            kvpList.Add("PREONC", "Open Earth-Reversed Mains");
            kvpList.Add("PRECNC", "Reversed Mains");
            kvpList.Add("PNECNC", "Normal Condition");
            kvpList.Add("PRECNO", "Open Neutral-Reversed Mains");
            kvpList.Add("PNEONC", "Normal Condition-Open Earth");
            kvpList.Add("PNECNO", "Normal Condition-Open Neutral");
            kvpList.Add("PNNC", "Normal Condition");
            kvpList.Add("PNNO", "Normal Condition-Open Neutral");
            kvpList.Add("PRNO", "Open Neutral-Reversed Mains");
            kvpList.Add("PRNC", "Reversed Mains");

            // A value reading "0.25U" yields the letters "U", so it is written as "0.25 µA"
            // followed by the configured unit.
            units = new Dictionary<string, string>();
            units.Add("V", "V");
            units.Add("O", "O");
            units.Add("M", "M");
            units.Add("A", "A");
            units.Add("L", "mA");
            units.Add("U", "µA");
        }

        #endregion Constructor

        #region ParseDTA

        /// <summary>
        /// Read a Selmetra published .dta file, collecting the header lines and loading the body as XML
        /// </summary>
        public void ReadDTAFile()
        {
            // The reader is opened before the try, so a missing or unreadable input file throws to
            // the caller instead of being logged; on every later path the finally block closes it.
            StreamReader sr = new StreamReader(_dtaInputFile);
            bool headerDone = false;
            string interData = string.Empty;

            bool previousLineIsText = false;
            try
            {
                while (!sr.EndOfStream)
                {
                    string line = sr.ReadLine();
                    // Lines before the <\HEADER> marker, compared without regard to case, are
                    // header lines. The marker line sets headerDone, and every line after it goes
                    // to the body branch.
                    if (!line.Trim().ToUpper().Contains(@"<\HEADER>") && !headerDone)
                    {
                        // The opening <HEADER> line is dropped; any line before it is still kept
                        // as a header line.
                        if (!line.Trim().ToUpper().Contains("<HEADER>"))
                        {
                            _dtaHeaderResult.Add(line.Trim()); //Read header data
                        }
                    }
                    else
                    {
                        headerDone = true;
                        // Body lines that are only "*", and any further marker lines, add nothing
                        // to the XML.
                        if (!line.Trim().ToUpper().Contains(@"<\HEADER>") && !line.Trim().Equals("*"))
                        {
                            // A line such as "<TEST=T12>" becomes "<TEST id="T12">", which gives
                            // each element the id attribute CreateCSV reads; every '=' and '>' on
                            // the line is replaced.
                            if (line.Trim().Contains("="))
                            {
                                line = line.Replace("=", " id=\"");
                                line = line.Replace(">", "\">");
                                previousLineIsText = false;
                            }
                            else if (line.Trim().Contains(@"<\"))   //xml
                            {
                                line = line.Replace(@"<\", "</");
                                previousLineIsText = false;
                            }
                            else
                            {
                                // Plain text lines are element content; when several follow one
                                // another, each after the first gets a leading comma, so the lines
                                // "A" and "B" join into "A,B" and later split into two values.
                                if (previousLineIsText)
                                {
                                    line = "," + line;
                                }
                                previousLineIsText = true;
                            }

                            // Lines are joined with no separator, so the whole body becomes one
                            // XML string and a text line attaches directly to the opening tag
                            // before it.
                            interData += line.Replace(@"<\\", "<\\");
                        }
                    }
                }
                // If LoadXml throws, the error is logged and _dtaBodyXML holds an empty document,
                // so CreateCSV later stops at its body step and logs that error.
                _dtaBodyXML = new XmlDocument();
                _dtaBodyXML.LoadXml(interData);
            }
            catch (Exception ex)
            {
                Logger.Logging(MethodBase.GetCurrentMethod().Name + "\n" + ex.Message + "\n Stack trace :" + ex.StackTrace.ToString(), Logger.errorType.ERROR);
            }
            finally
            {
                sr.Close();
            }
        }
        #endregion ParseDTA

        #region ExportCSV

        /// <summary>
        /// To convert the DTA to CSV
        /// </summary>
        public void ConvertToCSV()
        {
            // The order matters: ReadDTAFile fills _dtaHeaderResult and _dtaBodyXML, which the
            // export reads. ReadDTAFile logs its own errors, so the export still runs after a
            // failed read.
            ReadDTAFile();
            ExportHeadersToCSV();
        }

        /// <summary>
        /// Export header to CSV file.
        /// Loads the header and body configuration files and creates the CSV file from them
        /// </summary>
        public void ExportHeadersToCSV()
        {
            try
            {
                // LoadJsonConfig returns an empty table instead of throwing, so a missing config
                // file is only logged there and the conversion goes on; an empty header table
                // means no header cells are written.
                DataTable dt = LoadJsonConfig(_configFile + "headerConfig.json");
                DataTable dtBody = LoadJsonConfig(_configFile + "bodyConfig.json");
                CreateCSV(dt, dtBody);
            }
            catch (COMException ex)
            {
                // The Excel application is created outside CreateCSV's try, so a COM failure while
                // starting Excel arrives here; it is logged and rethrown wrapped with a message
                // about the Excel installation, while other errors are only logged.
                Logger.Logging(MethodBase.GetCurrentMethod().Name + "\n" + ex.Message + "\n Stack trace :" + ex.StackTrace.ToString(), Logger.errorType.ERROR);
                throw new COMException("Check Microsoft Excel is installed/activated properly", ex);
            }
            catch (Exception ex)
            {
                Logger.Logging(MethodBase.GetCurrentMethod().Name + "\n" + ex.Message + "\n Stack trace :" + ex.StackTrace.ToString(), Logger.errorType.ERROR);
            }
        }

        /// <summary>
        /// When the text contains M, D and Y, "M" is removed and "D" and "Y" become "/", so
        /// "M1D2Y3" gives "1/2/3"; text without all three letters is returned unchanged.
        /// </summary>
        public string parseCustomDate(string cDate)
        {
            if (cDate.ToUpper().Contains("M") && cDate.ToUpper().Contains("D") && cDate.ToUpper().Contains("Y"))
            {
                return cDate.Replace("M", "").Replace("D", "/").Replace("Y", "/");
            }
            return cDate;
        }
        /// <summary>
        /// Creating a CSV file
        /// </summary>
        public void CreateCSV(DataTable dt, DataTable dtBody)
        {
            // Because this runs before the try, a failure here goes to ExportHeadersToCSV and
            // never reaches the save-and-release finally block.
            oXL = new Application();
            oWB = oXL.Workbooks.Add("");
            oSheet = (_Worksheet)oWB.ActiveSheet;

            try
            {
                // Each header config row is read by column position: 0 is the label cell as
                // "row,column", 1 the label text, 2 the value cell as "row,column", 3 the header
                // code and 4 the row type. The column order in headerConfig.json therefore
                // matters, and Excel cell indexes start at 1.
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    string posCell = dt.Rows[i][0].ToString();
                    string staticText = dt.Rows[i][1].ToString();
                    string rValueField = dt.Rows[i][2].ToString();
                    string rCode = dt.Rows[i][3].ToString();
                    string headerType = dt.Rows[i][4].ToString();

                    string[] posCellArray = null;
                    string headervalue = string.Empty;

                    // DFIELD_DATE writes the label followed by today's date; nothing is taken from
                    // the input file.
                    if (headerType.ToUpper().Trim().Equals("DFIELD_DATE"))
                    {
                        posCellArray = posCell.Split(',');
                        oSheet.Cells[int.Parse(posCellArray[0]), int.Parse(posCellArray[1])] = staticText + DateTime.Now.ToString("MM/dd/yyyy");
                    }
                    else if (headerType.ToUpper().Trim().Equals("CFIELD_DATE"))
                    {
                        posCellArray = posCell.Split(',');
                        oSheet.Cells[int.Parse(posCellArray[0]), int.Parse(posCellArray[1])] = staticText;

                        posCellArray = rValueField.Split(',');
                        // Header lookups take the first stored line that contains the code
                        // anywhere and use the piece after the first '=', up to any second '='. A
                        // line "X=M1D2Y3" yields "M1D2Y3", which is written as "1/2/3"; if no line
                        // matches, the value cell stays empty and no warning is logged.
                        if (!string.IsNullOrEmpty(_dtaHeaderResult.Where(x => x.Contains(rCode.Trim())).FirstOrDefault()))
                        {
                            headervalue = _dtaHeaderResult.Where(x => x.Contains(rCode.Trim())).FirstOrDefault().Split('=')[1];
                            oSheet.Cells[int.Parse(posCellArray[0]), int.Parse(posCellArray[1])] = parseCustomDate(headervalue);
                        }    
                    }
                    else if (headerType.ToUpper().Trim().Equals("RFIELD_BELOW"))
                    {
                        posCellArray = posCell.Split(',');
                        oSheet.Cells[int.Parse(posCellArray[0]), int.Parse(posCellArray[1])] = staticText;
                        _headerLength = int.Parse(posCellArray[0]);

                        if (!string.IsNullOrEmpty(_dtaHeaderResult.Where(x => x.Contains(rCode.Trim())).FirstOrDefault()))
                        {
                            headervalue = _dtaHeaderResult.Where(x => x.Contains(rCode.Trim())).FirstOrDefault().Split('=')[1];
                            string[] headerValueArray = headervalue.Split(',');
                            for (int j = 0; j < headerValueArray.Length; j++)
                            {
                                oSheet.Cells[int.Parse(posCellArray[0]) + (j + 1), int.Parse(posCellArray[1])] = headerValueArray[j];
                                _headerLength = int.Parse(posCellArray[0]) + (j + 1);
                            }
                        }
                        else
                        {
                            Logger.Logging(MethodBase.GetCurrentMethod().Name + "Input file " + CSVHelper._dtaInputFile + " do not contain Code: " + rCode.Trim(), Logger.errorType.WARNING);
                        }
                    }
                    else if (rCode.Equals("*"))
                    {
                        posCellArray = posCell.Split(',');
                        oSheet.Cells[int.Parse(posCellArray[0]), int.Parse(posCellArray[1])] = staticText;
                    }
                    else
                    {
                        posCellArray = posCell.Split(',');
                        oSheet.Cells[int.Parse(posCellArray[0]), int.Parse(posCellArray[1])] = staticText;
                        posCellArray = rValueField.Split(',');
                        // MFIELD_DATETIME takes two codes joined by '+', such as "D+T". The first
                        // value is parsed as a date and written MM/dd/yyyy, and the second is
                        // parsed as a time and appended as hh:mm:ss tt, both in the invariant
                        // culture. A code without '+', or a value that does not parse, jumps to
                        // the outer catch, so the rest of the sheet is skipped but the file is
                        // still saved.
                        if (headerType.ToUpper().Trim().Equals("MFIELD_DATETIME"))
                        {
                            string[] rCodeSplit = rCode.Split('+');
                            if (!string.IsNullOrEmpty(_dtaHeaderResult.Where(x => x.Contains(rCodeSplit[0].Trim())).FirstOrDefault()))
                            {
                                headervalue = Convert.ToDateTime(_dtaHeaderResult.Where(x => x.Contains(rCodeSplit[0].Trim())).FirstOrDefault().Split('=')[1], CultureInfo.InvariantCulture).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                            }
                            else
                            {
                                Logger.Logging(MethodBase.GetCurrentMethod().Name + "Input file " + CSVHelper._dtaInputFile + " do not contain Code: " + rCode.Trim(), Logger.errorType.WARNING);
                            }

                            if (!string.IsNullOrEmpty(_dtaHeaderResult.Where(x => x.Contains(rCodeSplit[1].Trim())).FirstOrDefault()))
                            {
                                DateTime t = Convert.ToDateTime(_dtaHeaderResult.Where(x => x.Contains(rCodeSplit[1].Trim())).FirstOrDefault().Split('=')[1], CultureInfo.InvariantCulture);
                                headervalue = headervalue + " " + t.ToString("hh:mm:ss tt", CultureInfo.InvariantCulture);
                            }
                            else
                            {
                                Logger.Logging(MethodBase.GetCurrentMethod().Name + "Input file " + CSVHelper._dtaInputFile + " do not contain Code: " + rCode.Trim(), Logger.errorType.WARNING);
                            }
                        }
                        else
                        {
                            // This lookup needs the code directly followed by '=', so "SN" matches
                            // "SN=..." but not "SNX=..."; when nothing matches, headervalue is
                            // null and that null is assigned to the value cell.
                            headervalue = _dtaHeaderResult.Where(x => x.Contains(rCode + "=")).FirstOrDefault();

                            if (!string.IsNullOrEmpty(headervalue))
                            {
                                headervalue = headervalue.Split('=')[1];
                            }
                            else
                            {
                                Logger.Logging(MethodBase.GetCurrentMethod().Name + "Input file " + CSVHelper._dtaInputFile + " do not contain Code: " + rCode.Trim(), Logger.errorType.WARNING);
                            }
                        }
                        oSheet.Cells[int.Parse(posCellArray[0]), int.Parse(posCellArray[1])] = headervalue;
                    }
                }

                // Row layout after the header: the title goes two rows below the last header row
                // and the column headings two rows under that. For example, if the last header row
                // is 10, the title is on row 12, the headings on row 14, and the +1 here and the
                // +3 after the results are read put the first result on row 16.
                CSVHelper._headerLength = CSVHelper._headerLength + 2;
                oSheet.Cells[CSVHelper._headerLength, 1] = _esaDeviceType + " Test Results";
                // The headings use columns 1 and 6 to 9; result rows put the component name, test
                // point and sub-name in columns 1 to 3 under "Test Name".
                oSheet.Cells[CSVHelper._headerLength + 2, 1] = "Test Name";
                oSheet.Cells[CSVHelper._headerLength + 2, 6] = "Value";
                oSheet.Cells[CSVHelper._headerLength + 2, 7] = "High Limits";
                oSheet.Cells[CSVHelper._headerLength + 2, 8] = "Low Limits";
                oSheet.Cells[CSVHelper._headerLength + 2, 9] = "Status";
                CSVHelper._headerLength = CSVHelper._headerLength + 1;
                // Only the children of the document's first node are read, so the whole body has
                // to sit inside one wrapping element that comes first.
                XmlNodeList ndList = _dtaBodyXML.FirstChild.ChildNodes;
                // Results are collected into this table before anything is written, so rows can be
                // inserted next to earlier rows of the same component. Type is "TEST" or "AP", and
                // Include comes from the body config.
                DataTable dtDtaRes = new DataTable();
                dtDtaRes.Columns.Add("ComponentCode");
                dtDtaRes.Columns.Add("TestCode");
                dtDtaRes.Columns.Add("ComponentName");
                dtDtaRes.Columns.Add("TestPoint");
                dtDtaRes.Columns.Add("SubName");
                dtDtaRes.Columns.Add("Unit");
                dtDtaRes.Columns.Add("Value");
                dtDtaRes.Columns.Add("HighLimit");
                dtDtaRes.Columns.Add("LowLimit");
                dtDtaRes.Columns.Add("Status");
                dtDtaRes.Columns.Add("Type");
                dtDtaRes.Columns.Add("Include");
                foreach (XmlNode nd in ndList)
                {

                    // Nodes whose text starts with "I" in either case are skipped, as is every
                    // node whose name is neither TEST nor TESTAP.
                    if (!nd.InnerText.ToUpper().StartsWith("I"))
                    {
                        // Every node kept here needs an id attribute, which ReadDTAFile builds
                        // from the '=' in the opening tag; without one this line throws and
                        // nothing more of the body is written.
                        string testCode = nd.Attributes["id"].Value;

                        if (nd.Name == "TEST")
                        {
                            // The test code is matched as a substring through a DataTable filter,
                            // with single quotes doubled so the filter string stays valid. Only
                            // the first matching config row is used, so the id "T1" picks up a row
                            // whose TestCode is "T10" if that row comes first.
                            DataRow[] foundRows = dtBody.Select("TestCode like '%" + testCode.Replace("'", "''") + "%'");
                            if (foundRows.Length > 0)
                            {
                                string[] valueArray = nd.InnerText.Trim().Split(',');
                                // TEST nodes with fewer than four values become heading rows: one
                                // value is the test point, and two values are the status followed
                                // by the test point. With three values neither field is set.
                                if (valueArray.Length < 4)
                                {
                                    var newRow = dtDtaRes.NewRow();
                                    newRow["ComponentCode"] = foundRows[0].Field<string>("ComponentCode");
                                    newRow["TestCode"] = testCode;
                                    newRow["ComponentName"] = foundRows[0].Field<string>("ComponentName");
                                    if (valueArray.Length == 1)
                                    {
                                        newRow["TestPoint"] = valueArray[0];
                                        newRow["Status"] = "";
                                    }
                                    else if (valueArray.Length == 2)
                                    {
                                        newRow["TestPoint"] = valueArray[1];
                                        newRow["Status"] = valueArray[0];
                                    }
                                    newRow["SubName"] = "";
                                    newRow["Unit"] = "";
                                    newRow["Value"] = "";
                                    newRow["HighLimit"] = "";
                                    newRow["LowLimit"] = "";
                                    newRow["Type"] = "TEST";
                                    newRow["Include"] = foundRows[0].Field<string>("Include");
                                    dtDtaRes.Rows.Add(newRow);

                                }
                                else
                                {
                                    // Four or more values are read as high limit, low limit, value
                                    // and status (indexes 0 to 3), and any further values are
                                    // ignored; the test point, sub-name and unit come from the
                                    // config row.
                                    if (dtDtaRes.Rows.Count > 0)
                                    {
                                        int newComponentIndex = 0;
                                        bool isComponentPresent = false;
                                        // The search stops at the first row of the same component
                                        // of any type, and the new row goes directly after it.
                                        // Later rows of that component all land in that same slot,
                                        // each one ahead of the rows inserted before it.
                                        for (int j = 0; j <= dtDtaRes.Rows.Count - 1; j++)
                                        {
                                            if (dtDtaRes.Rows[j]["ComponentCode"].Equals(foundRows[0].Field<string>("ComponentCode").Trim()))
                                            {
                                                isComponentPresent = true;
                                                newComponentIndex = j + 1;
                                                break;
                                            }
                                        }
                                        if (isComponentPresent)
                                        {
                                            var newRow = dtDtaRes.NewRow();
                                            newRow["ComponentCode"] = foundRows[0].Field<string>("ComponentCode");
                                            newRow["TestCode"] = testCode;
                                            newRow["ComponentName"] = foundRows[0].Field<string>("ComponentName");
                                            newRow["TestPoint"] = foundRows[0].Field<string>("TestPoint");
                                            newRow["SubName"] = foundRows[0].Field<string>("SubName");
                                            newRow["Unit"] = foundRows[0].Field<string>("Unit");
                                            newRow["Value"] = valueArray[2];
                                            newRow["HighLimit"] = valueArray[0];
                                            newRow["LowLimit"] = valueArray[1];
                                            newRow["Status"] = valueArray[3];
                                            newRow["Type"] = "TEST";
                                            newRow["Include"] = foundRows[0].Field<string>("Include");
                                            dtDtaRes.Rows.InsertAt(newRow, newComponentIndex);
                                        }
                                        else
                                        {
                                            var newRow = dtDtaRes.NewRow();
                                            newRow["ComponentCode"] = foundRows[0].Field<string>("ComponentCode");
                                            newRow["TestCode"] = testCode;
                                            newRow["ComponentName"] = foundRows[0].Field<string>("ComponentName");
                                            newRow["TestPoint"] = foundRows[0].Field<string>("TestPoint");
                                            newRow["SubName"] = foundRows[0].Field<string>("SubName");
                                            newRow["Unit"] = foundRows[0].Field<string>("Unit");
                                            newRow["Value"] = valueArray[2];
                                            newRow["HighLimit"] = valueArray[0];
                                            newRow["LowLimit"] = valueArray[1];
                                            newRow["Status"] = valueArray[3];
                                            newRow["Type"] = "TEST";
                                            newRow["Include"] = foundRows[0].Field<string>("Include");
                                            dtDtaRes.Rows.Add(newRow);

                                        }
                                    }
                                    else
                                    {
                                        var newRow = dtDtaRes.NewRow();
                                        newRow["ComponentCode"] = foundRows[0].Field<string>("ComponentCode");
                                        newRow["TestCode"] = testCode;
                                        newRow["ComponentName"] = foundRows[0].Field<string>("ComponentName");
                                        newRow["TestPoint"] = foundRows[0].Field<string>("TestPoint");
                                        newRow["SubName"] = foundRows[0].Field<string>("SubName");
                                        newRow["Unit"] = foundRows[0].Field<string>("Unit");
                                        newRow["Value"] = valueArray[2];
                                        newRow["HighLimit"] = valueArray[0];
                                        newRow["LowLimit"] = valueArray[1];
                                        newRow["Status"] = valueArray[3];
                                        newRow["Type"] = "TEST";
                                        newRow["Include"] = foundRows[0].Field<string>("Include");
                                        dtDtaRes.Rows.Add(newRow);
                                    }
                                }
                            }
                        }
                        else if (nd.Name == "TESTAP")
                        {
                            DataRow[] foundRows = dtBody.Select("TestCode like '%" + testCode.Replace("'", "''") + "%'");

                            if (foundRows.Length > 0)
                            {
                                // Trailing commas are dropped so they add no empty group.
                                string[] valueArray = nd.InnerText.Trim().TrimEnd(',').Split(',');
                                // Number of sub-point rows, one per group of _fieldCount values,
                                // rounded up. For example 10 values with _fieldCount 5 gives 2
                                // rows. A short last group is padded with empty values.
                                int extraRows = (int)Math.Ceiling((double)valueArray.Length / _fieldCount);
                                if (extraRows == 0)
                                {
                                    extraRows = 1;
                                }
                                Array.Resize(ref valueArray, extraRows * _fieldCount);
                                if (dtDtaRes.Rows.Count > 0)
                                {
                                    int newComponentIndex = 0;
                                    bool isComponentPresent = false;
                                    bool isSubPointPresent = false;
                                    // Only AP rows of the same component count. Each one moves the
                                    // insert point to just after it, and a row that also has this
                                    // config row's test point ends the scan there. With rows A/x,
                                    // A/y, B, a new A/y block goes in at index 2, after A/y, and a
                                    // new A/z block also goes in at index 2, after the last A row.
                                    for (int j = 0; j <= dtDtaRes.Rows.Count - 1; j++)
                                    {
                                        if (dtDtaRes.Rows[j]["ComponentCode"].Equals(foundRows[0].Field<string>("ComponentCode").Trim())
                                            && dtDtaRes.Rows[j]["Type"].Equals("AP"))
                                        {
                                            isComponentPresent = true;
                                            newComponentIndex = j + 1;
                                        }

                                        if (dtDtaRes.Rows[j]["ComponentCode"].Equals(foundRows[0].Field<string>("ComponentCode").Trim())
                                            && dtDtaRes.Rows[j]["TestPoint"].Equals(foundRows[0].Field<string>("TestPoint").Trim()) && dtDtaRes.Rows[j]["Type"].Equals("AP"))
                                        {
                                            newComponentIndex = j + 1;
                                            isSubPointPresent = true;
                                            break;
                                        }
                                    }
                                    // Both branches for a component that already has AP rows
                                    // insert the new rows one after another from the found index.
                                    // The index goes up each time, so the block keeps its value
                                    // order; with no AP row for the component, the rows are
                                    // appended at the end.
                                    if (isComponentPresent && isSubPointPresent)
                                    {
                                        for (int i = 0; i < extraRows; i++)
                                        {
                                            var newRow = dtDtaRes.NewRow();
                                            newRow["ComponentCode"] = foundRows[0].Field<string>("ComponentCode");
                                            newRow["TestCode"] = testCode;
                                            newRow["ComponentName"] = foundRows[0].Field<string>("ComponentName");
                                            newRow["TestPoint"] = foundRows[0].Field<string>("TestPoint");
                                            // Each group of _fieldCount values maps as 0 sub-name,
                                            // 1 high limit, 2 low limit, 3 value, 4 status. With
                                            // the default 5, the values "a,1,0,0.5,-" give
                                            // sub-name a, high 1, low 0, value 0.5 and status "-".
                                            newRow["SubName"] = valueArray[i * _fieldCount];
                                            newRow["Unit"] = foundRows[0].Field<string>("Unit");
                                            newRow["Value"] = valueArray[3 + (i * _fieldCount)];
                                            newRow["HighLimit"] = valueArray[1 + (i * _fieldCount)];
                                            newRow["LowLimit"] = valueArray[2 + (i * _fieldCount)];
                                            newRow["Status"] = valueArray[4 + (i * _fieldCount)];
                                            newRow["Type"] = "AP";
                                            newRow["Include"] = foundRows[0].Field<string>("Include");
                                            dtDtaRes.Rows.InsertAt(newRow, newComponentIndex);
                                            newComponentIndex++;
                                        }
                                    }
                                    else if (isComponentPresent && !isSubPointPresent)
                                    {
                                        for (int i = 0; i < extraRows; i++)
                                        {
                                            var newRow = dtDtaRes.NewRow();
                                            newRow["ComponentCode"] = foundRows[0].Field<string>("ComponentCode");
                                            newRow["TestCode"] = testCode;
                                            newRow["ComponentName"] = foundRows[0].Field<string>("ComponentName");
                                            newRow["TestPoint"] = foundRows[0].Field<string>("TestPoint");
                                            newRow["SubName"] = valueArray[i * _fieldCount];
                                            newRow["Unit"] = foundRows[0].Field<string>("Unit");
                                            newRow["Value"] = valueArray[3 + (i * _fieldCount)];
                                            newRow["HighLimit"] = valueArray[1 + (i * _fieldCount)];
                                            newRow["LowLimit"] = valueArray[2 + (i * _fieldCount)];
                                            newRow["Status"] = valueArray[4 + (i * _fieldCount)];
                                            newRow["Type"] = "AP";
                                            newRow["Include"] = foundRows[0].Field<string>("Include");
                                            dtDtaRes.Rows.InsertAt(newRow, newComponentIndex);
                                            newComponentIndex++;
                                        }
                                    }
                                    else
                                    {
                                        for (int i = 0; i < extraRows; i++)
                                        {
                                            var newRow = dtDtaRes.NewRow();
                                            newRow["ComponentCode"] = foundRows[0].Field<string>("ComponentCode");
                                            newRow["TestCode"] = testCode;
                                            newRow["ComponentName"] = foundRows[0].Field<string>("ComponentName");
                                            newRow["TestPoint"] = foundRows[0].Field<string>("TestPoint");
                                            newRow["SubName"] = valueArray[i * _fieldCount];
                                            newRow["Unit"] = foundRows[0].Field<string>("Unit");
                                            newRow["Value"] = valueArray[3 + (i * _fieldCount)];
                                            newRow["HighLimit"] = valueArray[1 + (i * _fieldCount)];
                                            newRow["LowLimit"] = valueArray[2 + (i * _fieldCount)];
                                            newRow["Status"] = valueArray[4 + (i * _fieldCount)];
                                            newRow["Type"] = "AP";
                                            newRow["Include"] = foundRows[0].Field<string>("Include");
                                            dtDtaRes.Rows.Add(newRow);
                                        }
                                    }
                                }
                                else
                                {
                                    for (int i = 0; i < extraRows; i++)
                                    {
                                        var newRow = dtDtaRes.NewRow();
                                        newRow["ComponentCode"] = foundRows[0].Field<string>("ComponentCode");
                                        newRow["TestCode"] = testCode;
                                        newRow["ComponentName"] = foundRows[0].Field<string>("ComponentName");
                                        newRow["TestPoint"] = foundRows[0].Field<string>("TestPoint");
                                        newRow["SubName"] = valueArray[i * _fieldCount];
                                        newRow["Unit"] = foundRows[0].Field<string>("Unit");
                                        newRow["Value"] = valueArray[3 + (i * _fieldCount)];
                                        newRow["HighLimit"] = valueArray[1 + (i * _fieldCount)];
                                        newRow["LowLimit"] = valueArray[2 + (i * _fieldCount)];
                                        newRow["Status"] = valueArray[4 + (i * _fieldCount)];
                                        newRow["Type"] = "AP";
                                        newRow["Include"] = foundRows[0].Field<string>("Include");
                                        dtDtaRes.Rows.Add(newRow);
                                    }
                                }
                            }
                        }
                    }
                }
                CSVHelper._headerLength = CSVHelper._headerLength + 3;

                // These hold the last group written, so each component's name and each test point
                // appear once, on the first row of their run.
                string prevComponentCode = string.Empty;
                string prevTestPoint = string.Empty;
                for (int i = 0; i < dtDtaRes.Rows.Count; i++)
                {
                    bool isComponentPresent = false;
                    bool isTestPointPresent = false;
                    // Rows marked Include "N" in the body config, and rows whose high limit starts
                    // with "I", are not written and do not move the cursor.
                    if (!dtDtaRes.Rows[i]["Include"].ToString().Trim().ToUpper().Equals("N") && !dtDtaRes.Rows[i]["HighLimit"].ToString().Trim().StartsWith("I"))
                    {
                        if (dtDtaRes.Rows[i]["ComponentCode"].ToString().Trim().Equals(prevComponentCode))
                        {
                            isComponentPresent = true;
                        }
                        // An empty test point never counts as a repeat, so every such row under
                        // the same component takes the new-test-point branch below.
                        if (dtDtaRes.Rows[i]["TestPoint"].ToString().Trim().Equals(prevTestPoint) && !string.IsNullOrEmpty(dtDtaRes.Rows[i]["TestPoint"].ToString().Trim()))
                        {
                            if (isComponentPresent)
                            {
                                isTestPointPresent = true;
                            }
                        }
                        string value = string.Empty;
                        // A value starting with "!" is shown as "XXXX" with no further formatting.
                        if (dtDtaRes.Rows[i]["Value"].ToString().Trim().StartsWith("!"))
                        {
                            value = "XXXX";
                        }
                        else
                        {
                            // The unit key is whatever uppercase letters remain after every other
                            // character is removed, and the number keeps only digits and dots.
                            // With an empty config unit, "230.1V" gives the key "V" and "230.1 V",
                            // and "0.25U" gives "0.25 µA"; a key not in units, such as "VA",
                            // leaves only the config unit after the number.
                            string unitPattern = Regex.Replace(dtDtaRes.Rows[i]["Value"].ToString().Trim(), "[^A-Z]+", string.Empty);
                            if (units.ContainsKey(unitPattern))
                            {
                                value = Regex.Replace(dtDtaRes.Rows[i]["Value"].ToString().Trim(), "[^.0-9]", "") + " " + units[unitPattern] + dtDtaRes.Rows[i]["Unit"].ToString().Trim();
                            }
                            else
                            {
                                value = Regex.Replace(dtDtaRes.Rows[i]["Value"].ToString().Trim(), "[^.0-9]", "") + " " + dtDtaRes.Rows[i]["Unit"].ToString().Trim();
                            }
                        }

                        // A status of "-" is written as "P"; any other status is copied unchanged.
                        string status = dtDtaRes.Rows[i]["Status"].ToString().Trim() == "-" ? "P" : dtDtaRes.Rows[i]["Status"].ToString().Trim();
                        // Exactly one of the three branches runs: the same component and test
                        // point writes only the sub-name and results, the same component with a
                        // new test point also writes the test point in column 2, and a new
                        // component also writes its name in column 1.
                        if (isComponentPresent & isTestPointPresent)
                        {
                            oSheet.Cells[CSVHelper._headerLength, 3] = dtDtaRes.Rows[i]["SubName"].ToString().Trim();
                            oSheet.Cells[CSVHelper._headerLength, 6] = value;
                            oSheet.Cells[CSVHelper._headerLength, 7] = dtDtaRes.Rows[i]["HighLimit"].ToString().Trim();
                            oSheet.Cells[CSVHelper._headerLength, 8] = dtDtaRes.Rows[i]["LowLimit"].ToString().Trim();
                            oSheet.Cells[CSVHelper._headerLength, 9] = status;
                        }

                        if (isComponentPresent && !isTestPointPresent)
                        {
                            // Only prevTestPoint changes here, because the component is the same
                            // as the last one written.
                            prevTestPoint = dtDtaRes.Rows[i]["TestPoint"].ToString().Trim();
                            oSheet.Cells[CSVHelper._headerLength, 2] = dtDtaRes.Rows[i]["TestPoint"].ToString().Trim();
                            oSheet.Cells[CSVHelper._headerLength, 3] = dtDtaRes.Rows[i]["SubName"].ToString().Trim();
                            oSheet.Cells[CSVHelper._headerLength, 6] = value;
                            oSheet.Cells[CSVHelper._headerLength, 7] = dtDtaRes.Rows[i]["HighLimit"].ToString().Trim();
                            oSheet.Cells[CSVHelper._headerLength, 8] = dtDtaRes.Rows[i]["LowLimit"].ToString().Trim();
                            oSheet.Cells[CSVHelper._headerLength, 9] = status;
                        }
                        if (!isComponentPresent && !isTestPointPresent)
                        {
                            prevComponentCode = dtDtaRes.Rows[i]["ComponentCode"].ToString().Trim();
                            prevTestPoint = dtDtaRes.Rows[i]["TestPoint"].ToString().Trim();
                            oSheet.Cells[CSVHelper._headerLength, 1] = dtDtaRes.Rows[i]["ComponentName"].ToString().Trim() ;
                            // A new component normally takes two rows, with the name on the first
                            // and its first result on the next; Include "YS" keeps both on one
                            // row. With the cursor at 16 and Include "Y", the name goes on row 16
                            // and the result on row 17.
                            CSVHelper._headerLength = dtDtaRes.Rows[i]["Include"].ToString().Trim().ToUpper().Equals("YS") ? CSVHelper._headerLength : CSVHelper._headerLength + 1;
                            oSheet.Cells[CSVHelper._headerLength, 2] = dtDtaRes.Rows[i]["TestPoint"].ToString().Trim();
                            oSheet.Cells[CSVHelper._headerLength, 3] = dtDtaRes.Rows[i]["SubName"].ToString().Trim();
                            oSheet.Cells[CSVHelper._headerLength, 6] = value;
                            oSheet.Cells[CSVHelper._headerLength, 7] = dtDtaRes.Rows[i]["HighLimit"].ToString().Trim();
                            oSheet.Cells[CSVHelper._headerLength, 8] = dtDtaRes.Rows[i]["LowLimit"].ToString().Trim();
                            oSheet.Cells[CSVHelper._headerLength, 9] = status;
                        }
                        // The cursor moves down once for each written row, on top of any extra row
                        // a new component took above.
                        CSVHelper._headerLength = CSVHelper._headerLength + 1;
                    }
                }

                // The cursor already points past the last result, so the signature line lands six
                // rows below it, with its caption under it, in the Low Limits column.
                oSheet.Cells[(CSVHelper._headerLength + 6), 8] = "________";
                oSheet.Cells[(CSVHelper._headerLength + 7), 8] = "Signature";

            }
            catch (Exception ex)
            {
                // Any error in the header or body steps is logged along with the output path, and
                // the method then returns normally once the finally block has saved whatever was
                // written.
                Logger.Logging(MethodBase.GetCurrentMethod().Name + "\n" + ex.Message + "\n Stack trace :" + ex.StackTrace.ToString(), Logger.errorType.ERROR);
                Logger.Logging(MethodBase.GetCurrentMethod().Name + "\nError while converting :" + _csvOutFile, Logger.errorType.ERROR);
            }
            finally
            {
                // Saving in finally writes the CSV even after an error, so a partly filled report
                // can still be produced. DisplayAlerts is turned off before Close so Excel shows
                // no prompt.
                // Excel is closed and released even when SaveAs fails.
                try
                {
                    // Saving in CSV format writes only the active sheet's cells; the two false
                    // arguments turn off the read-only recommendation and the backup copy.
                    oWB.SaveAs(_csvOutFile, XlFileFormat.xlCSV, Type.Missing, Type.Missing, false, false, XlSaveAsAccessMode.xlNoChange, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                }
                finally
                {
                    oXL.DisplayAlerts = false;
                    oWB.Close(Type.Missing, Type.Missing, Type.Missing);
                    oXL.Application.Quit();
                    // Each COM reference held by the runtime is released after Quit, including the
                    // workbook collection fetched again here; GC.Collect then gathers any
                    // remaining wrappers.
                    Marshal.ReleaseComObject(oSheet);
                    Marshal.ReleaseComObject(oWB);
                    Marshal.ReleaseComObject(oXL.Application.Workbooks);
                    Marshal.ReleaseComObject(oXL.Application);
                    GC.Collect();
                }
            }
        }

        /// <summary>
        /// To load external configuration
        /// </summary>
        /// <param name="filePath">Path of the configuration file</param>
        /// <returns>DataTable with added configuration file values</returns>
        public DataTable LoadJsonConfig(string filePath)
        {
            // The table starts empty, so if the file cannot be read or parsed the caller gets an
            // empty table with no columns, and the error is only logged.
            DataTable csvConfig = new DataTable();
            try
            {
                using (StreamReader reader = new StreamReader(filePath))
                {
                    // Newtonsoft's DataTable conversion expects a JSON array of objects, with each
                    // property becoming a column. CreateCSV reads the header table by column
                    // position and the body table by the names TestCode, ComponentCode,
                    // ComponentName, TestPoint, SubName, Unit and Include.
                    csvConfig = (DataTable)JsonConvert.DeserializeObject(reader.ReadToEnd(), typeof(DataTable));
                }
            }
            catch (Exception ex)
            {
                Logger.Logging(MethodBase.GetCurrentMethod().Name + "\n" + ex.Message + "\n Stack trace :" + ex.StackTrace.ToString(), Logger.errorType.ERROR);
            }
            return csvConfig;
        }

        #endregion ExportCSV
    }
}
