/*
 * Reads an Excel workbook through the Jet OLE DB provider into a DataSet, copies the rows into a
 * ListView, and walks those rows to create directory groups and add their members. ReadExcel picks
 * one sheet and sorts it so that rows with the same path and authority text sit next to each
 * other. ExceltoLV puts column k into subitem k. ProcessGroupAndUserFromExcel expects that
 * adjacency: it makes one group per run of equal rows and records each group in three parallel
 * static lists. ConvertAutho maps an authority label to the letter code that
 * Utility.AddDirectorySecurity reads.
 */
using System;
using System.Data;
using System.Linq;
using System.Data.OleDb;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Security.AccessControl;

namespace Authority.logic
{
    class ExcelUtility
    {
        public static DataSet ReadExcel(string path)
        {
            // HDR=YES treats the first row as column names rather than data. IMEX=1 makes the
            // provider read mixed-type columns as text. The path is concatenated into the
            // connection string as is.
            string strconn = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source= " + path + "; Extended Properties='Excel 8.0;HDR=YES;IMEX=1'";
            OleDbConnection connection = new OleDbConnection(strconn);
            connection.Open();
            // Each schema row is one sheet or named range. Item 2 of the row holds its name, for
            // example 'Sheet 1$', which is quoted because it contains a space.
            DataTable sheetsName = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[] { null, null, null, "TABLE" });
            string firstSheetName = null;
            int index;
            foreach (DataRow dr in sheetsName.Rows)
            {
                string strold = firstSheetName;
                firstSheetName = Convert.ToString(dr.ItemArray[2]);
                index = firstSheetName.IndexOf("$");
                // Keeps the text up to and including the first $, then drops the quotes, so 'Sheet
                // 1$' becomes Sheet 1$. A name with no $ gives IndexOf -1, so Substring(0, 0)
                // yields an empty string and the row is skipped.
                firstSheetName = firstSheetName.Substring(0, index + 1).Replace("'", "").Trim();
                // The loop stops at the first name that is non-empty, has no Print before the $,
                // and differs from the previous row's name. The cut happens first, so a range such
                // as Sheet1$Print_Area becomes Sheet1$ and is skipped only because it matches the
                // previous name. If no row qualifies, the last value processed is used, or null
                // when there are no rows.
                if (!firstSheetName.Contains("Print") && firstSheetName != string.Empty && strold != firstSheetName)
                    break;
            }


            // Orders by the fifth column and then the fourth, by position. ExceltoLV turns these
            // into subitem 4 (authority) and subitem 3 (path). Rows with the same path and
            // authority therefore end up adjacent, which the grouping in
            // ProcessGroupAndUserFromExcel depends on.
            OleDbCommand cmd = new OleDbCommand("select * from [" + firstSheetName + "] order by 5,4 asc", connection);
            OleDbDataAdapter adapter = new OleDbDataAdapter();
            DataSet dataSet = new DataSet();
            adapter.SelectCommand = cmd;
            try
            {
                adapter.Fill(dataSet);
            }
            finally
            {
                // Closing in finally means a Fill that throws does not leave the connection open.
                connection.Close();
            }
            return dataSet;
        }

        public static DataSet ReadAgain(string path,string sheet)
        {
            // Unlike ReadExcel, no HDR or IMEX setting is given, so the provider defaults apply,
            // and the sheet is read in stored order without sorting.
            string strconn = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source= " + path + "; Extended Properties=Excel 8.0;";
            OleDbConnection connection = new OleDbConnection(strconn);
            connection.Open();

            // The sheet name is trimmed and any ] is removed so that the name can sit inside the
            // brackets.
            OleDbCommand cmd = new OleDbCommand("select * from [" + sheet.Trim().Replace("]", "") + "]", connection);
            OleDbDataAdapter adapter = new OleDbDataAdapter();

            DataSet dataSet = new DataSet();
            adapter.SelectCommand = cmd;
            try
            {
                adapter.Fill(dataSet);
            }
            finally
            {
                connection.Close();
            }

            return dataSet;
        }

        /// <summary>
        /// Maps the three authority labels to R, RW and RWC. Any other text, including null or 移除,
        /// gives D, which contains none of the letters AddDirectorySecurity looks for.
        /// </summary>
        public static string ConvertAutho(string type)
        {
            string str = null;
            if (type == "唯讀")
                str = "R";
            else if (type == "寫入")
                str = "RW";
            else if (type == "修改(可重新命名、刪除檔案)")
                str = "RWC";
            else
                str = "D";
            return str;

        }
        /// <summary>
        /// Parallel lists: entry k of GroupList, AuthoList and PathList describes one created
        /// group, its raw authority text from subitem 4, and its path. ProcessGroupAndUserFromExcel
        /// clears and refills them.
        /// </summary>
        public static List<string> GroupList = new List<string>();
        public static List<string> AuthoList = new List<string>();
        public static List<string> PathList = new List<string>();
        /// <summary>
        /// For each lv3 row, subitem 1 is the user name, subitem 3 the path and subitem 4 the
        /// authority text. Any processtype other than CreateAuthority does nothing and leaves the
        /// lists as they were.
        /// </summary>
        public static void ProcessGroupAndUserFromExcel(ListView lv3, string Domain, string processtype)
        {
            switch (processtype)
            {
                case "CreateAuthority":
                    GroupList.Clear();
                    AuthoList.Clear();
                    PathList.Clear();
                    int increment = 0;
                    // Group names are the current time plus a counter, as yyyyMMdd_HHmmss_0, then
                    // _1, and so on. The time is read again for each new group, and the counter
                    // keeps names distinct when two groups fall in the same second.
                    string gp0 = DateTime.Now.ToString("yyyyMMdd_HHmmss_") + increment.ToString();
                    for (int i = 0; i < lv3.Items.Count; i++)
                    {
                        string fname = lv3.Items[i].SubItems[1].Text.Trim();
                        string path = lv3.Items[i].SubItems[3].Text.Trim();
                        string autho = lv3.Items[i].SubItems[4].Text.Trim();
                        // Row 0 always starts a group, with no check for 移除. The path is passed to
                        // CreateGroup as the group's description.
                        if (i == 0)
                        {
                            Utility.CreateGroup(Domain, gp0, path);
                            Utility.AddUserToGroup(Domain, fname, gp0);
                            GroupList.Add(gp0);
                            AuthoList.Add(autho);
                            PathList.Add(path);
                            continue;
                        }
                        // A row whose path plus authority differs from the previous row starts a
                        // new group, which then becomes gp0. Trace: rows (u1, P, 唯讀), (u2, P, 唯讀),
                        // (u3, Q, 寫入) give group _0 holding u1 and u2, then group _1 holding u3.
                        if ((path + autho != lv3.Items[i - 1].SubItems[3].Text.Trim() + lv3.Items[i - 1].SubItems[4].Text.Trim()) && lv3.Items[i].SubItems[4].Text.Trim() != "移除")
                        {
                            increment++;
                            string gp1 = DateTime.Now.ToString("yyyyMMdd_HHmmss_") + increment.ToString();
                            Utility.CreateGroup(Domain, gp1, lv3.Items[i].SubItems[3].Text.Trim());
                            Utility.AddUserToGroup(Domain, lv3.Items[i].SubItems[1].Text.Trim(), gp1);
                            GroupList.Add(gp1);
                            AuthoList.Add(lv3.Items[i].SubItems[4].Text.Trim());
                            PathList.Add(lv3.Items[i].SubItems[3].Text.Trim());
                            gp0 = gp1;
                            continue;
                        }
                        // A row equal to the previous one joins the current group gp0. Rows marked
                        // 移除 match neither branch and are skipped. The row after a 移除 row is
                        // compared with that 移除 row, so it always starts a new group.
                        if ((path + autho == lv3.Items[i - 1].SubItems[3].Text.Trim() + lv3.Items[i - 1].SubItems[4].Text.Trim()) && lv3.Items[i].SubItems[4].Text.Trim() != "移除")
                        {
                            Utility.AddUserToGroup(Domain, fname, gp0);
                        }

                    }
                    break;
            }
        }

        /// <summary>
        /// Copies the first eight columns of every row in the first table into a ListViewItem,
        /// column k to subitem k, so the sheet needs at least eight columns. Empty cells come
        /// through DBNull.ToString as empty strings.
        /// </summary>
        public static void ExceltoLV(DataSet DS,ListView lv)
        {
           
            string[] arr = new string[8];
            for (int i = 0; i < DS.Tables[0].Rows.Count; i++)
            {
                arr[0] = DS.Tables[0].Rows[i].ItemArray[0].ToString();
                arr[1] = DS.Tables[0].Rows[i].ItemArray[1].ToString();
                arr[2] = DS.Tables[0].Rows[i].ItemArray[2].ToString();
                arr[3] = DS.Tables[0].Rows[i].ItemArray[3].ToString();
                arr[4] = DS.Tables[0].Rows[i].ItemArray[4].ToString();
                arr[5] = DS.Tables[0].Rows[i].ItemArray[5].ToString();
                arr[6] = DS.Tables[0].Rows[i].ItemArray[6].ToString();
                arr[7] = DS.Tables[0].Rows[i].ItemArray[7].ToString();
                var lvi = new ListViewItem(arr);
                lv.Items.Add(lvi);
            }
        }
    
    }
}
