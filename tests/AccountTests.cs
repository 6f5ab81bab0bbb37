/*
 * Exercises Utility's account jobs against the local account store through the WinNT path Form1
 * builds, checking both the texts they return and the COMExceptions they throw. xUnit creates a
 * new instance for each test, so the constructor and Dispose run around every test. List jobs are
 * checked by copying Utility.Name into a new list view through Row and reading one row back. The
 * tests rely on the store already holding Administrator with a known password, Guest, and the
 * groups Guests, Users and Administrators. The "accounts" collection is shared with ExcelTests, so
 * xUnit runs the two classes one after the other instead of in parallel.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Authority.logic;
using Xunit;

namespace Authority.Tests
{
    /// <summary>
    /// The user and group jobs, through Utility with the domain that Form1 builds. Each test has a
    /// user of its own, in a group of its own, both deleted again.
    /// </summary>
    [Collection("accounts")]
    public class AccountTests : IDisposable
    {
        /// <summary>
        /// Shared with ExcelTests so both work on the same store.
        /// </summary>
        internal static readonly string Domain = "WinNT://" + Environment.MachineName + ",computer";
        /// <summary>
        /// "u" plus 12 hex digits of a new GUID keeps names apart between tests and from leftovers
        /// of earlier runs.
        /// </summary>
        readonly string user = "u" + Guid.NewGuid().ToString("N").Substring(0, 12);
        readonly string group = "g" + Guid.NewGuid().ToString("N").Substring(0, 12);

        public AccountTests()
        {
            // The group is made first because CreateUser adds the new user to it.
            Utility.CreateGroup(Domain, group, "測試群組");
            Utility.CreateUser(Domain, user, "pw1", group, "王小明", "測試帳號");
        }

        public void Dispose()
        {
            // Each delete has its own try, so a test that already removed the user or group still
            // gets the other one cleaned up.
            try { Utility.DelUser(Domain, user); } catch (COMException) { }
            try { Utility.DelGroup(Domain, group); } catch (COMException) { }
        }

        /// <summary>Puts Utility.Name into a new list view, as Form1 does, and gives the row of one name.</summary>
        internal static string[] Row(Action<List<string>, ListView> put, string name)
        {
            // A fresh list view for each call keeps rows from an earlier put out of the result.
            var lv = new ListView();
            put(Utility.Name, lv);
            // Gives null when the name is absent and throws if it appears twice.
            return lv.Items.Cast<ListViewItem>().Where(i => i.Text == name)
                .Select(i => i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray()).SingleOrDefault();
        }

        [Fact]
        public void LoginWithTheAdministratorSucceedsAndAWrongPasswordThrows()
        {
            // Relies on the store holding Administrator with this password.
            Assert.Equal("成功", Utility.Authorized(Domain, "Administrator", "P@ssw0rd"));
            Assert.Throws<COMException>(() => Utility.Authorized(Domain, "Administrator", "wrong"));
        }

        [Fact]
        public void UserListShowsEveryUserWithTheStatusOfItsFlags()
        {
            Utility.UserList(Domain);
            // User rows read name, full name, description, status; 啟用 is the enabled status.
            Assert.Equal(new[] { user, "王小明", "測試帳號", "啟用" }, Row(Utility.PutLVforUser, user));
            Assert.Equal("啟用", Row(Utility.PutLVforUser, "Administrator")[3]);
            Assert.Equal("停用", Row(Utility.PutLVforUser, "Guest")[3]);
            // Guest read through a group's member list must show the same status as in the full
            // list.
            Utility.UsersofGroup(Domain, "Guests");
            Assert.Equal("停用", Row(Utility.PutLVforUser, "Guest")[3]);
        }

        // Disabled accounts: a normal one, one without "password never expires", one whose
        // password can't be changed. Every view shows them disabled.
        [Theory]
        [InlineData(66051)]
        [InlineData(515)]
        [InlineData(66115)]
        public void EveryViewShowsADisabledUserDisabled(int flags)
        {
            DirectoryEntry entry = new DirectoryEntry(Domain).Children.Find(user, "User");
            // Each value has the ADS_USER_FLAG 2 bit (account disabled): 515 = 512 + 2 + 1, 66051
            // adds 65536, and 66115 adds a further 64.
            entry.Invoke("Put", new object[] { "UserFlags", flags });
            entry.CommitChanges();
            // The user list, the member list and the search each build the status column, so all
            // three are checked.
            Utility.UserList(Domain);
            Assert.Equal("停用", Row(Utility.PutLVforUser, user)[3]);
            Utility.UsersofGroup(Domain, group);
            Assert.Equal("停用", Row(Utility.PutLVforUser, user)[3]);
            Utility.SearchofUser(Domain, user);
            Assert.Equal("停用", Row(Utility.PutLVforUser, user)[3]);
        }

        [Fact]
        public void SearchofUserFindsOneUser()
        {
            Assert.Equal("成功", Utility.SearchofUser(Domain, user));
            Assert.Equal(new[] { user, "王小明", "測試帳號", "啟用" }, Row(Utility.PutLVforUser, user));
        }

        [Fact]
        public void CreateUserSetsThePasswordAndTheFirstGroup()
        {
            // Logging on with the new user's own password proves CreateUser set it.
            Assert.Equal("成功", Utility.Authorized(Domain, user, "pw1"));
            Assert.Equal("成功", Utility.SearchUsersofGroup(Domain, group, user));
        }

        [Fact]
        public void CreateUserKeepsTheAccountWhenItsGroupIsMissing()
        {
            // The user is deleted first so CreateUser makes it anew; the throw from the missing
            // group still leaves the account in place, so the account is created before the group
            // join.
            Utility.DelUser(Domain, user);
            Assert.Throws<COMException>(() => Utility.CreateUser(Domain, user, "pw1", "no-such-group", "", ""));
            Assert.Equal("成功", Utility.SearchofUser(Domain, user));
        }

        [Fact]
        public void DelUserRemovesTheAccountAndItsMemberships()
        {
            Assert.Equal("成功", Utility.DelUser(Domain, user));
            // A missing user makes SearchofUser throw, while SearchUsersofGroup answers "失敗"
            // instead.
            Assert.Throws<COMException>(() => Utility.SearchofUser(Domain, user));
            Assert.Equal("失敗", Utility.SearchUsersofGroup(Domain, group, user));
        }

        [Fact]
        public void ModifyPWChangesTheLogin()
        {
            Assert.Equal("成功", Utility.ModifyPW(Domain, user, "pw2"));
            Assert.Equal("成功", Utility.Authorized(Domain, user, "pw2"));
            Assert.Throws<COMException>(() => Utility.Authorized(Domain, user, "pw1"));
        }

        [Fact]
        public void ModifydesforUserAndModifyFullNameChangeTheUser()
        {
            Assert.Equal("成功", Utility.ModifydesforUser(Domain, user, "新描述"));
            Assert.Equal("成功", Utility.ModifyFullName(Domain, user, "王大明"));
            Utility.SearchofUser(Domain, user);
            Assert.Equal(new[] { user, "王大明", "新描述", "啟用" }, Row(Utility.PutLVforUser, user));
        }

        [Fact]
        public void GroupofUserListsTheGroupsOfAUser()
        {
            Assert.Equal("成功", Utility.GroupofUser(Domain, user));
            Assert.Equal(new[] { group, "測試群組" }, Row(Utility.PutLVforGroup, group));
        }

        [Fact]
        public void GroupListShowsEveryGroup()
        {
            Utility.GroupList(Domain);
            Assert.NotNull(Row(Utility.PutLVforGroup, "Administrators"));
            Assert.Equal(new[] { group, "測試群組" }, Row(Utility.PutLVforGroup, group));
        }

        [Fact]
        public void CreateGroupAndModifydesforGroupAreFoundBySearchofGroup()
        {
            Assert.Equal("成功", Utility.SearchofGroup(Domain, group));
            Assert.Equal(new[] { group, "測試群組" }, Row(Utility.PutLVforGroup, group));
            Assert.Equal("成功", Utility.ModifydesforGroup(Domain, group, @"D:\共用"));
            Utility.SearchofGroup(Domain, group);
            Assert.Equal(new[] { group, @"D:\共用" }, Row(Utility.PutLVforGroup, group));
        }

        [Fact]
        public void DelGroupRemovesTheGroupFromItsMembers()
        {
            Assert.Equal("成功", Utility.DelGroup(Domain, group));
            Assert.Throws<COMException>(() => Utility.SearchofGroup(Domain, group));
            Utility.GroupofUser(Domain, user);
            // Deleting the group also drops the membership, so the user's group list comes back
            // empty.
            Assert.Empty(Utility.Name);
        }

        [Fact]
        public void UsersofGroupListsTheMembers()
        {
            Utility.UsersofGroup(Domain, group);
            Assert.Equal(new[] { user, "王小明", "測試帳號", "啟用" }, Row(Utility.PutLVforUser, user));
        }

        [Fact]
        public void AddAndDelUserfromGroupChangeTheMembersButNeverInUsers()
        {
            Assert.Equal("成功", Utility.AddUserToGroup(Domain, user, "Users"));
            Assert.Equal("成功", Utility.SearchUsersofGroup(Domain, "Users", user));
            // Removal from Users is refused with this text, and the next line shows the membership
            // is kept.
            Assert.Equal("失敗,請勿選擇Users群組", Utility.DelUserfromGroup(Domain, user, "Users"));
            Assert.Equal("成功", Utility.SearchUsersofGroup(Domain, "Users", user));
            Assert.Equal("成功", Utility.DelUserfromGroup(Domain, user, group));
            Assert.Equal("失敗", Utility.SearchUsersofGroup(Domain, group, user));
        }
    }
}
