// Stand-in for Microsoft Excel, which these machines lack: not the real interop assembly, only
// the members CSVHelper calls. A workbook holds one sheet of cells in memory, and SaveAs with
// xlCSV writes the cells that were set to the named file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlFileFormat { xlCSV = 6 }

    public enum XlSaveAsAccessMode { xlNoChange = 1 }

    /// <summary>
    /// Base of Application, so that Application.Application can be reached as in Excel.
    /// </summary>
    public class _Application
    {
        public Application Application
        {
            get { return (Application)this; }
        }

        public void Quit()
        {
        }
    }

    public class Application : _Application
    {
        public Workbooks Workbooks { get; } = new Workbooks();
        public bool DisplayAlerts { get; set; }
    }

    public class Workbooks
    {
        public _Workbook Add(object template)
        {
            return new _Workbook();
        }
    }

    public class _Workbook
    {
        public object ActiveSheet { get; } = new _Worksheet();

        public void SaveAs(object filename, object fileFormat, object password, object writeResPassword,
            object readOnlyRecommended, object createBackup, XlSaveAsAccessMode accessMode, object conflictResolution,
            object addToMru, object textCodepage, object textVisualLayout, object local)
        {
            if (!XlFileFormat.xlCSV.Equals(fileFormat))
            {
                throw new NotSupportedException("The stand-in saves only as xlCSV.");
            }
            File.WriteAllText((string)filename, ((_Worksheet)ActiveSheet).Cells.ToCsv());
        }

        public void Close(object saveChanges, object filename, object routeWorkbook)
        {
        }
    }

    public class _Worksheet
    {
        public Range Cells { get; } = new Range();
    }

    /// <summary>
    /// The sheet's cells, addressed from 1 by row and column.
    /// </summary>
    public class Range
    {
        private readonly Dictionary<Tuple<int, int>, object> _values = new Dictionary<Tuple<int, int>, object>();

        public object this[object row, object column]
        {
            get
            {
                object value;
                _values.TryGetValue(Tuple.Create(Convert.ToInt32(row), Convert.ToInt32(column)), out value);
                return value;
            }
            set { _values[Tuple.Create(Convert.ToInt32(row), Convert.ToInt32(column))] = value; }
        }

        internal string ToCsv()
        {
            int rows = _values.Keys.Select(k => k.Item1).DefaultIfEmpty(0).Max();
            int columns = _values.Keys.Select(k => k.Item2).DefaultIfEmpty(0).Max();
            StringBuilder csv = new StringBuilder();
            for (int row = 1; row <= rows; row++)
            {
                string[] fields = new string[columns];
                for (int column = 1; column <= columns; column++)
                {
                    string text = Convert.ToString(this[row, column]);
                    fields[column - 1] = text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? text : "\"" + text.Replace("\"", "\"\"") + "\"";
                }
                csv.Append(string.Join(",", fields)).Append("\r\n");
            }
            return csv.ToString();
        }
    }
}
