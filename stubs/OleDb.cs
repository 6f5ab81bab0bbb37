// Stand-in for the Jet OLEDB provider that System.Data.OleDb reaches on Windows; Mono has no
// OleDb. It reads the workbook named by Data Source through ExcelDataReader and answers the
// schema query and the two SELECT statements that src/logic/ExcelUtility.cs sends.
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ExcelDataReader;

namespace System.Data.OleDb
{
    public class OleDbConnection
    {
        string file;
        bool header;
        internal List<KeyValuePair<string, List<object[]>>> Sheets;

        public OleDbConnection(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            file = ((string)builder["Data Source"]).Trim();
            header = !builder.ContainsKey("Extended Properties")
                || !Regex.IsMatch((string)builder["Extended Properties"], @"HDR\s*=\s*NO", RegexOptions.IgnoreCase);
        }

        /// <summary>Reads every sheet of the workbook, in workbook order.</summary>
        public void Open()
        {
            Sheets = new List<KeyValuePair<string, List<object[]>>>();
            using (FileStream stream = File.OpenRead(file))
            using (IExcelDataReader reader = ExcelReaderFactory.CreateReader(stream))
            {
                do
                {
                    var rows = new List<object[]>();
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        for (int i = 0; i < row.Length; i++)
                            row[i] = reader.GetValue(i);
                        rows.Add(row);
                    }
                    Sheets.Add(new KeyValuePair<string, List<object[]>>(reader.Name, rows));
                } while (reader.NextResult());
            }
        }

        public void Close()
        {
            Sheets = null;
        }

        /// <summary>A row per sheet, its table name (the sheet's name and "$") in the third column.</summary>
        public DataTable GetOleDbSchemaTable(Guid schema, object[] restrictions)
        {
            // This stub ignores schema and restrictions and always lists the sheets, whereas OleDb
            // returns the rowset that the schema GUID names, filtered by the restrictions.
            var table = new DataTable("Tables");
            foreach (string column in new[] { "TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "TABLE_TYPE" })
                table.Columns.Add(column);
            foreach (var sheet in Sheets)
                table.Rows.Add(null, null, sheet.Key + "$", "TABLE");
            return table;
        }

        /// <summary>
        /// Runs "select * from [NAME$]", with "order by" and column numbers from 1 where given. With a
        /// header row the first row names the columns; every value is read as text.
        /// </summary>
        internal DataTable Select(string text)
        {
            Match select = Regex.Match(text, @"^\s*select\s+\*\s+from\s+\[(.*)\](?:\s+order\s+by\s+(.+?))?\s*$", RegexOptions.IgnoreCase);
            if (!select.Success)
                throw new InvalidOperationException("Syntax error in the statement '" + text + "'.");
            string name = select.Groups[1].Value;
            var sheet = Sheets.FirstOrDefault(s => string.Equals(s.Key + "$", name, StringComparison.OrdinalIgnoreCase));
            if (sheet.Key == null)
                throw new InvalidOperationException("The table '" + name + "' is not in the workbook.");

            var table = new DataTable("Table");
            int width = sheet.Value.Count > 0 ? sheet.Value[0].Length : 0;
            for (int i = 0; i < width; i++)
            {
                string column = header ? Convert.ToString(sheet.Value[0][i], CultureInfo.InvariantCulture) : "";
                table.Columns.Add(string.IsNullOrEmpty(column) || table.Columns.Contains(column) ? "F" + (i + 1) : column);
            }
            foreach (object[] row in sheet.Value.Skip(header ? 1 : 0))
                table.Rows.Add(row.Select(v => v == null ? (object)DBNull.Value : Convert.ToString(v, CultureInfo.InvariantCulture)).ToArray());

            if (!select.Groups[2].Success)
                return table;
            table.DefaultView.Sort = string.Join(",", select.Groups[2].Value.Split(',').Select(item =>
            {
                string[] words = item.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                return "[" + table.Columns[int.Parse(words[0]) - 1].ColumnName + "] " + (words.Length > 1 ? words[1] : "asc");
            }));
            return table.DefaultView.ToTable("Table");
        }
    }

    public class OleDbSchemaGuid
    {
        /// <summary>
        /// This stub gives a new random value on each run, whereas OleDb's Tables is a fixed GUID.
        /// </summary>
        public static readonly Guid Tables = Guid.NewGuid();
    }

    public class OleDbCommand
    {
        internal string Text;
        internal OleDbConnection Connection;

        public OleDbCommand(string cmdText, OleDbConnection connection)
        {
            Text = cmdText;
            Connection = connection;
        }
    }

    public class OleDbDataAdapter
    {
        public OleDbCommand SelectCommand { get; set; }

        public int Fill(DataSet dataSet)
        {
            // This stub needs Open to have been called first, unlike DbDataAdapter.Fill, which
            // opens a closed connection itself and closes it again.
            DataTable table = SelectCommand.Connection.Select(SelectCommand.Text);
            dataSet.Tables.Add(table);
            return table.Rows.Count;
        }
    }
}
