/*
 * Runs the spreadsheet path that Form1 uses on rights.xls: read the workbook, fill a list view,
 * build groups from it, and map permission texts to codes. It checks the sorted and unsorted rows,
 * the groups made with their members and descriptions, and the codes. Groups that a run creates
 * are deleted in a finally block.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Authority.logic;
using Xunit;

namespace Authority.Tests
{
    /// <summary>
    /// The spreadsheet jobs, as Form1 calls them, on rights.xls: its sheet 權限 holds six rows out of
    /// order, for the folders A and B, the permissions 唯讀 and 寫入, and one 移除 row.
    /// </summary>
    [Collection("accounts")]
    public class ExcelTests
    {
        static readonly string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rights.xls");

        /// <summary>
        /// Mirrors Form1's lv3, the list that ProcessGroupAndUserFromExcel reads.
        /// </summary>
        static ListView Lv3(DataSet ds)
        {
            var lv3 = new ListView();
            ExcelUtility.ExceltoLV(ds, lv3);
            return lv3;
        }

        static string Column(ListView lv, int column)
        {
            // Joins one column's text over all rows, e.g. "唯讀,唯讀,寫入".
            return string.Join(",", lv.Items.Cast<ListViewItem>().Select(i => i.SubItems[column].Text));
        }

        [Fact]
        public void ReadExcelSortsTheFirstSheetByPermissionThenFolder()
        {
            ListView lv3 = Lv3(ExcelUtility.ReadExcel(file));
            Assert.Equal("唯讀,唯讀,寫入,寫入,寫入,移除", Column(lv3, 4));
            Assert.Equal(@"D:\Share\A,D:\Share\A,D:\Share\A,D:\Share\B,D:\Share\B,D:\Share\A", Column(lv3, 3));
        }

        [Fact]
        public void ReadAgainReadsTheNamedSheetAsItIsAndOnlyByItsTableName()
        {
            ListView lv3 = Lv3(ExcelUtility.ReadAgain(file, "權限$"));
            // ReadAgain keeps sheet order, so column 0 runs 1 to 6 unchanged.
            Assert.Equal("1,2,3,4,5,6", Column(lv3, 0));
            Assert.Equal(new[] { "5", "Guest", "來賓", @"D:\Share\A", "移除", "業務", "201", "離職" },
                lv3.Items[4].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));
            // Without the trailing "$" no sheet matches and ReadAgain throws.
            Assert.ThrowsAny<Exception>(() => ExcelUtility.ReadAgain(file, "權限"));
        }

        [Fact]
        public void CreateAuthorityMakesAGroupPerFolderAndPermissionAndSkipsRemovals()
        {
            ExcelUtility.ProcessGroupAndUserFromExcel(Lv3(ExcelUtility.ReadExcel(file)), AccountTests.Domain, "CreateAuthority");
            try
            {
                // The 移除 row makes no group; the other five rows collapse into one group per
                // folder and permission pair, three in all.
                Assert.Equal(new[] { "唯讀", "寫入", "寫入" }, ExcelUtility.AuthoList);
                Assert.Equal(new[] { @"D:\Share\A", @"D:\Share\A", @"D:\Share\B" }, ExcelUtility.PathList);
                Assert.Equal(new[] { "Administrator,Guest", "Administrator", "Administrator,Guest" }, ExcelUtility.GroupList.Select(g =>
                {
                    Utility.UsersofGroup(AccountTests.Domain, g);
                    // Utility.Name holds four entries per user (name, full name, description,
                    // status), so i % 4 == 0 picks the names.
                    return string.Join(",", Utility.Name.Where((text, i) => i % 4 == 0).OrderBy(name => name));
                }));
                Assert.Equal(ExcelUtility.PathList, ExcelUtility.GroupList.Select(g =>
                {
                    Utility.SearchofGroup(AccountTests.Domain, g);
                    // Group entries are name then description, and each group's description holds
                    // its folder path.
                    return Utility.Name[1];
                }));
            }
            finally
            {
                // Runs even when an assertion fails, so the created groups never outlive the test.
                ExcelUtility.GroupList.ForEach(g => Utility.DelGroup(AccountTests.Domain, g));
            }
        }

        [Fact]
        public void ConvertAuthoMapsThePermissionTexts()
        {
            Assert.Equal(new[] { "R", "RW", "RWC", "D" },
                new[] { "唯讀", "寫入", "修改(可重新命名、刪除檔案)", "移除" }.Select(ExcelUtility.ConvertAutho));
        }
    }
}
