/*
 * Windows Forms front end that logs on to a machine's local account store and then manages its
 * users, groups, folder permissions and an Excel-driven bulk setup, passing text box values to the
 * static Utility and ExcelUtility methods. Every button hands its job to Run, which shows the
 * returned text or an exception's message. Login must come first: it stores the WinNT path in
 * domain, which the account jobs use, and enables the other tabs. List jobs clear their list view,
 * let a Utility method fill the shared Utility.Name list, then copy that list into the view.
 */
using System;
using System.Windows.Forms;
using Authority.logic;

namespace Authority
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// ADSI path of the machine logged on to, set only after Utility.Authorized returns "成功";
        /// until then it is null and the tabs that use it stay disabled.
        /// </summary>
        private string domain;
        /// <summary>
        /// One direction shared by every list view whose column click reaches lv_ColumnClick;
        /// starting at None makes the first click sort ascending.
        /// </summary>
        private SortOrder order = SortOrder.None;

        public Form1()
        {
            InitializeComponent();
            txtMachine.Text = Environment.MachineName;
        }

        /// <summary>
        /// 執行一項工作，顯示它傳回的文字(成功、失敗、存在...)，或它丟出的例外訊息。
        /// </summary>
        private void Run(Func<string> job)
        {
            try
            {
                string result = job();
                // List jobs return null, so for them only an exception produces a message; jobs
                // that return text such as 成功 or 失敗 always show it.
                if (result != null)
                    MessageBox.Show(result);
            }
            catch (Exception ex)
            {
                // Any exception from the job, such as a COMException from the account store, ends
                // here as a message box and is not rethrown, so the form stays open.
                MessageBox.Show(ex.Message);
            }
        }

        private void btnLogin_Click(object sender, EventArgs e)
        {
            Run(() =>
            {
                string machine = "WinNT://" + txtMachine.Text.Trim() + ",computer";
                string result = Utility.Authorized(machine, txtAdmin.Text, txtAdminPW.Text);
                // Only the exact text "成功" counts as a login; a failed login leaves domain and the
                // tab states as they were, so an earlier success still holds.
                if (result == "成功")
                {
                    domain = machine;
                    tabUser.Enabled = tabGroup.Enabled = tabFolder.Enabled = tabExcel.Enabled = true;
                }
                return result;
            });
        }

        private void btnUserList_Click(object sender, EventArgs e)
        {
            // Order matters: UserList fills Utility.Name, which PutLVforUser then copies into lv1;
            // clearing first means a throwing job leaves lv1 empty rather than stale.
            Run(() => { lv1.Items.Clear(); Utility.UserList(domain); Utility.PutLVforUser(Utility.Name, lv1); return null; });
        }

        private void btnUserSearch_Click(object sender, EventArgs e)
        {
            // If the search throws, PutLVforUser is skipped and lv1 stays empty; otherwise the
            // list is filled before the search text is shown.
            Run(() => { lv1.Items.Clear(); string result = Utility.SearchofUser(domain, txtUser.Text.Trim()); Utility.PutLVforUser(Utility.Name, lv1); return result; });
        }

        private void btnUserAdd_Click(object sender, EventArgs e)
        {
            Run(() => Utility.CreateUser(domain, txtUser.Text.Trim(), txtUserPW.Text, txtUserGroup.Text.Trim(), txtFullName.Text, txtUserDes.Text));
        }

        private void btnUserDel_Click(object sender, EventArgs e)
        {
            Run(() => Utility.DelUser(domain, txtUser.Text.Trim()));
        }

        private void btnUserPW_Click(object sender, EventArgs e)
        {
            Run(() => Utility.ModifyPW(domain, txtUser.Text.Trim(), txtUserPW.Text));
        }

        private void btnUserDes_Click(object sender, EventArgs e)
        {
            Run(() => Utility.ModifydesforUser(domain, txtUser.Text.Trim(), txtUserDes.Text));
        }

        private void btnFullName_Click(object sender, EventArgs e)
        {
            Run(() => Utility.ModifyFullName(domain, txtUser.Text.Trim(), txtFullName.Text));
        }

        private void btnGroupofUser_Click(object sender, EventArgs e)
        {
            // Same pattern for the groups of one user, written into lv4 with the group layout of
            // name and description.
            Run(() => { lv4.Items.Clear(); string result = Utility.GroupofUser(domain, txtUser.Text.Trim()); Utility.PutLVforGroup(Utility.Name, lv4); return result; });
        }

        private void btnGroupList_Click(object sender, EventArgs e)
        {
            Run(() => { lv2.Items.Clear(); Utility.GroupList(domain); Utility.PutLVforGroup(Utility.Name, lv2); return null; });
        }

        private void btnGroupSearch_Click(object sender, EventArgs e)
        {
            Run(() => { lv2.Items.Clear(); string result = Utility.SearchofGroup(domain, txtGroup.Text.Trim()); Utility.PutLVforGroup(Utility.Name, lv2); return result; });
        }

        private void btnGroupAdd_Click(object sender, EventArgs e)
        {
            Run(() => Utility.CreateGroup(domain, txtGroup.Text.Trim(), txtGroupDes.Text));
        }

        private void btnGroupDel_Click(object sender, EventArgs e)
        {
            Run(() => Utility.DelGroup(domain, txtGroup.Text.Trim()));
        }

        private void btnGroupDes_Click(object sender, EventArgs e)
        {
            Run(() => Utility.ModifydesforGroup(domain, txtGroup.Text.Trim(), txtGroupDes.Text));
        }

        private void btnUsersofGroup_Click(object sender, EventArgs e)
        {
            // Group members come back as users, so they go into lv5 with the user layout.
            Run(() => { lv5.Items.Clear(); Utility.UsersofGroup(domain, txtGroup.Text.Trim()); Utility.PutLVforUser(Utility.Name, lv5); return null; });
        }

        private void btnMemberAdd_Click(object sender, EventArgs e)
        {
            Run(() => Utility.AddUserToGroup(domain, txtMember.Text.Trim(), txtGroup.Text.Trim()));
        }

        private void btnMemberDel_Click(object sender, EventArgs e)
        {
            Run(() => Utility.DelUserfromGroup(domain, txtMember.Text.Trim(), txtGroup.Text.Trim()));
        }

        private void btnMemberSearch_Click(object sender, EventArgs e)
        {
            Run(() => Utility.SearchUsersofGroup(domain, txtGroup.Text.Trim(), txtMember.Text.Trim()));
        }

        private void btnPathCheck_Click(object sender, EventArgs e)
        {
            Run(() => Utility.GetDirectory(txtPath.Text.Trim()));
        }

        private void btnPathList_Click(object sender, EventArgs e)
        {
            // This job writes the folder's entries straight into lv6 instead of going through
            // Utility.Name.
            Run(() => { lv6.Items.Clear(); Utility.DirectorylistofGroup(domain, txtPath.Text.Trim(), lv6); return null; });
        }

        private void btnPathAdd_Click(object sender, EventArgs e)
        {
            // cboRight.Text goes in as shown, while btnCreate passes codes from
            // ExcelUtility.ConvertAutho such as "R" or "RW".
            Run(() => Utility.AddDirectorySecurity(txtPath.Text.Trim(), txtAccount.Text.Trim(), cboRight.Text));
        }

        private void btnPathDel_Click(object sender, EventArgs e)
        {
            Run(() => Utility.RemoveDirectory(txtPath.Text.Trim(), txtAccount.Text.Trim()));
        }

        private void btnBrowse_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = "Excel|*.xls;*.xlsx";
                if (dialog.ShowDialog() == DialogResult.OK)
                    txtFile.Text = dialog.FileName;
            }
        }

        private void btnRead_Click(object sender, EventArgs e)
        {
            // ExceltoLV fills lv3, which btnCreate later reads as its source rows.
            Run(() => { lv3.Items.Clear(); ExcelUtility.ExceltoLV(ExcelUtility.ReadExcel(txtFile.Text.Trim()), lv3); return null; });
        }

        private void btnReadSheet_Click(object sender, EventArgs e)
        {
            // txtSheet must hold the sheet's table name with its trailing "$", for example "權限$";
            // a bare sheet name makes ReadAgain throw.
            Run(() => { lv3.Items.Clear(); ExcelUtility.ExceltoLV(ExcelUtility.ReadAgain(txtFile.Text.Trim(), txtSheet.Text), lv3); return null; });
        }

        /// <summary>
        /// 依 lv3 的資料建立群組並加入使用者，再把每個群組的權限設定到它的資料夾。
        /// </summary>
        private void btnCreate_Click(object sender, EventArgs e)
        {
            Run(() =>
            {
                // Fills GroupList, PathList and AuthoList in step, so index i gives one group, its
                // folder and its permission; the loop relies on the three lists having the same
                // length.
                ExcelUtility.ProcessGroupAndUserFromExcel(lv3, domain, "CreateAuthority");
                for (int i = 0; i < ExcelUtility.GroupList.Count; i++)
                    Utility.AddDirectorySecurity(ExcelUtility.PathList[i], ExcelUtility.GroupList[i], ExcelUtility.ConvertAutho(ExcelUtility.AuthoList[i]));
                // Reached only when no call threw; the texts that AddDirectorySecurity returns are
                // not shown.
                return "成功";
            });
        }

        private void lv_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            // None or Descending becomes Ascending, and Ascending becomes Descending.
            order = order == SortOrder.Ascending ? SortOrder.Descending : SortOrder.Ascending;
            // Assigning a new ListViewSort makes the clicked view re-sort by that column at once.
            Run(() => { ((ListView)sender).ListViewItemSorter = new ListViewSort(e.Column, order); return null; });
        }
    }
}
