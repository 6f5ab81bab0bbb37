/*
 * Compares two ListView rows by the text of one subitem, as an IComparer for sorting the items. A
 * column is compared as decimals when both values parse as numbers, as dates when both parse as
 * dates, and otherwise as strings. Descending order negates the ascending result. The column and
 * order are fixed at construction, so changing either needs a new instance.
 */
using System;
using System.Windows.Forms;
using System.Collections;

namespace Authority.logic
{
    class ListViewSort : IComparer
    {
        /// <summary>
        /// Index of the subitem compared; both items must have a subitem at this index.
        /// </summary>
        private int col;
        private SortOrder order;

        //建構函數，預設為第一行，升序    
        public ListViewSort()
        {
            col = 0;
            order = SortOrder.Ascending;
        }
        //建構函數，指定排序的行，Ascending為升序，Descending為降序    
        public ListViewSort(int column, SortOrder order)
        {
            this.order = order;
            col = column;
        }
        //比較兩個行的大小      
        public int Compare(object x, object y)
        {
            int result;
            decimal deciTest;
            DateTime dateTest;
            // The type is chosen from both x and y. A pair that does not parse the same way is
            // compared as text.
            bool numbers = decimal.TryParse(((ListViewItem)x).SubItems[col].Text, out deciTest) && decimal.TryParse(((ListViewItem)y).SubItems[col].Text, out deciTest);
            bool dates = DateTime.TryParse(((ListViewItem)x).SubItems[col].Text, out dateTest) && DateTime.TryParse(((ListViewItem)y).SubItems[col].Text, out dateTest);
            // Ascending (or None) numbers return directly. Trace: for 9 and 10, num2 > num1, so
            // the result is -1 and 9 sorts first.
            if (numbers && order != SortOrder.Descending)
            {
                decimal num1 = decimal.Parse(((ListViewItem)x).SubItems[col].Text);
                decimal num2 = decimal.Parse(((ListViewItem)y).SubItems[col].Text);
                if (num2 > num1 && order != SortOrder.Descending)
                    return -1;
                else if (num2 < num1)
                    return 1;
                else
                    return 0;
            }
            else if (dates)
            {
                // Reached for dates in either order. Descending numbers land here only if they
                // also parse as dates; otherwise they fall to the string comparison, whose result
                // the numeric block below replaces.
                DateTime date1 = DateTime.Parse(((ListViewItem)x).SubItems[col].Text);
                DateTime date2 = DateTime.Parse(((ListViewItem)y).SubItems[col].Text);
                result = DateTime.Compare(date1, date2);
            }
            else
                result = string.Compare(((ListViewItem)x).SubItems[col].Text, ((ListViewItem)y).SubItems[col].Text);
            // The result is negated for descending order. For numbers, the earlier result is first
            // replaced by a numeric one: 10 and 9 give 1, then -1, so 10 sorts first.
            if (order == SortOrder.Descending)
            {
                if (numbers)
                {
                    decimal num1 = decimal.Parse(((ListViewItem)x).SubItems[col].Text);
                    decimal num2 = decimal.Parse(((ListViewItem)y).SubItems[col].Text);
                    if (num1 > num2) result = 1;

                    else if (num1 < num2)
                        result = -1;
                    else
                        result = 0;
                }
                result *= -1;
            }
            return result;
        }
    }
}
