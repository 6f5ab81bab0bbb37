/*
 * Checks that the form starts with only the login page enabled, that Utility.GetDirectory tells an
 * existing folder from a missing one, and that ListViewSort orders each kind of column by value
 * rather than by text.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Authority.logic;
using Xunit;

namespace Authority.Tests
{
    public class FormTests
    {
        [Fact]
        public void StartShowsFivePagesAndKeepsManagementShutUntilLogin()
        {
            using (var form = new Form1())
            {
                // Finds the tab control by its designer name "tabControl1".
                var pages = ((TabControl)form.Controls["tabControl1"]).TabPages.Cast<TabPage>().ToList();
                Assert.Equal(new[] { "登入", "使用者", "群組", "資料夾權限", "Excel" }, pages.Select(p => p.Text));
                // Only the login page is enabled before a login.
                Assert.Equal(new[] { true, false, false, false, false }, pages.Select(p => p.Enabled));
            }
        }

        [Fact]
        public void GetDirectoryTellsWhetherTheFolderExists()
        {
            Assert.Equal("存在", Utility.GetDirectory(Path.GetTempPath()));
            Assert.Equal("不存在", Utility.GetDirectory(Path.Combine(Path.GetTempPath(), "no-such-folder-Authority")));
        }

        // Text, number, date, fraction and partly empty number columns, where plain text order
        // would differ from the right one.
        [Theory]
        [InlineData(0, SortOrder.Ascending, "a,b,c")]
        [InlineData(0, SortOrder.Descending, "c,b,a")]
        [InlineData(1, SortOrder.Ascending, "9,10,100")]
        [InlineData(1, SortOrder.Descending, "100,10,9")]
        [InlineData(2, SortOrder.Ascending, "2023/12/31,2024/3/1,2024/12/1")]
        [InlineData(2, SortOrder.Descending, "2024/12/1,2024/3/1,2023/12/31")]
        [InlineData(3, SortOrder.Ascending, "9.25,10.5,100.125")]
        [InlineData(3, SortOrder.Descending, "100.125,10.5,9.25")]
        [InlineData(4, SortOrder.Ascending, ",5,12")]
        public void ClickedColumnSortsByItsKind(int column, SortOrder order, string expected)
        {
            var lv = new ListView();
            // Creating the handle first lets the list view actually sort its items when
            // ListViewItemSorter is assigned.
            lv.CreateControl();
            // As text, "10" sorts before "9" and "2024/12/1" before "2024/3/1", so these rows show
            // whether values are compared as numbers and dates.
            lv.Items.Add(new ListViewItem(new[] { "b", "10", "2024/12/1", "10.5", "12" }));
            lv.Items.Add(new ListViewItem(new[] { "a", "9", "2023/12/31", "9.25", "" }));
            lv.Items.Add(new ListViewItem(new[] { "c", "100", "2024/3/1", "100.125", "5" }));
            lv.ListViewItemSorter = new ListViewSort(column, order);
            Assert.Equal(expected, string.Join(",", lv.Items.Cast<ListViewItem>().Select(i => i.SubItems[column].Text)));
        }
    }
}
