/*
 * Manages directory users and groups, and folder permissions. Users and groups are listed, found,
 * created, changed and deleted through DirectoryEntry and ADSI methods called with Invoke. Access
 * rules on folders are added, removed and listed. Query methods clear and refill the shared Name
 * list as a flat sequence, four strings per user or two per group. PutLVforUser or PutLVforGroup
 * then turn that list into ListView rows, so a caller must read Name before the next query clears
 * it. Most methods report their outcome through the strings 成功 or 失敗.
 */
using System;
using System.Collections;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Authority.logic
{
    class Utility
    {
        /// <summary>
        /// Shared output of the query methods. UserList, UsersofGroup and SearchofUser add name,
        /// FullName, Description and status per user. GroupList, GroupofUser and SearchofGroup add
        /// name and Description per group. Each of these clears the list first, so results never
        /// accumulate across calls.
        /// </summary>
        public static List<string> Name = new List<string>();
      
        /// <summary>
        /// Reading NativeGuid makes the entry bind to the domain path with the given account and
        /// password. Returns 成功 when the GUID text is non-empty, otherwise 失敗.
        /// </summary>
        public static string Authorized(string domain, string admin, string pw)
        {
            DirectoryEntry rootEntry = new DirectoryEntry(domain);
            string guid = "";
            rootEntry.Username = admin;
            rootEntry.Password = pw;
            guid = rootEntry.NativeGuid;
            if (guid != string.Empty)
            {
                rootEntry.Close();         
                return "成功";
            }
            else
            {
                rootEntry.Close();              
                return "失敗";
            }
        }

        /// <summary>
        /// Adds four entries for every child of class User and skips children of any other class.
        /// </summary>
        public static void UserList(string domain)
        {
            DirectoryEntry rootEntry = new DirectoryEntry(domain);
            Name.Clear();
            string userflag = "";
            foreach (DirectoryEntry entry in rootEntry.Children)
            {
                if (entry.SchemaClassName == "User")
                {
                    // UserFlags is read as decimal text and classified by the characters from
                    // index 3 on. The 66049 that CreateUser writes gives 49 and 啟用, while 66051
                    // gives 51 and 停用. A three-digit 515 leaves an empty suffix, hence the
                    // whole-string test, and text shorter than three characters makes Substring
                    // throw.
                    userflag = entry.Properties["UserFlags"].Value.ToString();
                    if (userflag.Substring(3) == "51" || userflag.Substring(3) == "83" || userflag.Substring(3) == "15" || userflag.Substring(3) == "47" || userflag == "515")
                    {
                        userflag = "停用";
                    }
                    else if (userflag.Substring(3) == "49" || userflag.Substring(3) == "81")
                    {
                        // Both remaining branches give 啟用, so every value not caught by the first
                        // test counts as 啟用.
                        userflag = "啟用";
                    }
                    else
                        userflag = "啟用";
                    // The order must stay name, FullName, Description, status to match the columns
                    // PutLVforUser fills. A property with no value has a null Value, and ToString
                    // on it throws.
                    Name.Add(entry.Name);
                    Name.Add(entry.Properties["FullName"].Value.ToString());
                    Name.Add(entry.Properties["Description"].Value.ToString());
                    Name.Add(userflag);  
                }
            }
            rootEntry.Close();
        }

        /// <summary>
        /// Adds the name and Description of every child of class Group, two entries each, in the
        /// order PutLVforGroup reads them.
        /// </summary>
        public static void GroupList(string domain)
        {
            DirectoryEntry rootEntry = new DirectoryEntry(domain);
            Name.Clear();
            foreach (DirectoryEntry entry in rootEntry.Children)
            {
                if (entry.SchemaClassName == "Group")
                {
                    Name.Add(entry.Name);
                    Name.Add(entry.Properties["Description"].Value.ToString());            
                }
            }
            rootEntry.Close();
        }

        public static void UsersofGroup(string domain, string group)
        {
            DirectoryEntry entry = new DirectoryEntry(domain);
            Name.Clear();
            string userflag = "";
            // The suffix checks here and in SearchofUser use the same endings as UserList, so an
            // account shows the same status in every view.
            DirectoryEntry childEntry = entry.Children.Find(group, "group");
            if (childEntry != null)
            {

                // Members is called on the ADSI group object, and each returned member is wrapped
                // in a DirectoryEntry. Only members of class User are listed, so groups nested
                // inside the group are left out. When Find returns null, Name stays empty after
                // the Clear.
                object members = childEntry.Invoke("Members", null);
                foreach (object member in (IEnumerable)members)
                {
                    DirectoryEntry userEntry = new DirectoryEntry(member);

                    if (userEntry.SchemaClassName == "User")
                    {
                        userflag = userEntry.Properties["UserFlags"].Value.ToString();
                        if (userflag.Substring(3) == "15" || userflag.Substring(3) == "83" || userflag.Substring(3) == "47" || userflag.Substring(3) == "51" || userflag == "515")
                        {
                            userflag = "停用";
                        }
                        else if (userflag.Substring(3) == "13")
                        {
                            userflag = "啟用";
                        }
                        else
                            userflag = "啟用";
                        Name.Add(userEntry.Name);
                        Name.Add(userEntry.Properties["FullName"].Value.ToString());
                        Name.Add(userEntry.Properties["Description"].Value.ToString());
                        Name.Add(userflag);                     
                    }
                }
            }
            entry.Close();
        }

        /// <summary>
        /// Lists every group the user belongs to by calling Groups on the user's ADSI object.
        /// Returns 成功 when the user was found, or 失敗 with Name left empty when Find returns null.
        /// </summary>
        public static string GroupofUser(string domain, string user)
        {
            DirectoryEntry entry = new DirectoryEntry(domain);
            DirectoryEntry childEntry = entry.Children.Find(user, "User");
            Name.Clear();
            if (childEntry != null)
            {
                object groups = childEntry.Invoke("Groups", null);
                foreach (object member in (IEnumerable)groups)
                {
                    DirectoryEntry groupEntry = new DirectoryEntry(member);
                    if (groupEntry.SchemaClassName == "Group")
                    {
                        Name.Add(groupEntry.Name);
                        Name.Add(groupEntry.Properties["Description"].Value.ToString());
                    }
                }
                entry.Close();
                return "成功";
            }
            else
            {
                entry.Close();
                return "失敗";
            }         
        }

        /// <summary>
        /// Scans the group's User members for an exact, case-sensitive name match and returns 成功 at
        /// the first one, otherwise 失敗. Name is not changed.
        /// </summary>
        public static string SearchUsersofGroup(string domain, string group,string user)
        {
            DirectoryEntry entry = new DirectoryEntry(domain);
            string strFind = "失敗";
            DirectoryEntry childEntry = entry.Children.Find(group, "group");
            if (childEntry != null)
            {
                object members = childEntry.Invoke("Members", null);
                foreach (object member in (IEnumerable)members)
                {
                    DirectoryEntry userEntry = new DirectoryEntry(member);
                    if (userEntry.SchemaClassName == "User")
                    {
                        if (userEntry.Name == user)
                        {
                            strFind = "成功";
                            break;
                        }
                    }
                }
                childEntry.Close();
                entry.Close();
            }
            else
            {
                entry.Close();
                strFind = "失敗";
            }
            return strFind;

        }

        /// <summary>
        /// Adds a child of class group and sets its Description through Put; the group is created
        /// in the directory only at CommitChanges. ProcessGroupAndUserFromExcel passes the folder
        /// path as the description.
        /// </summary>
        public static string CreateGroup(string domain,string group,string des)
        {
            DirectoryEntry entry = new DirectoryEntry(domain);
            DirectoryEntry childEntry = entry.Children.Add(group, "group");
            childEntry.Invoke("Put", new object[] { "Description", des });
            childEntry.CommitChanges();
            childEntry.Close();
            entry.Close();
            return "成功";         
        }

        public static string CreateUser(string domain,string user,string upw,string group,string funame,string des)
        {
            DirectoryEntry entry = new DirectoryEntry(domain);
            // Sets the full name, password, description and the fixed UserFlags value 66049. The
            // account is committed before the group is touched, so it exists when the group's Add
            // receives its Path.
            DirectoryEntry childEntry = entry.Children.Add(user, "User");   
            childEntry.Properties["FullName"].Add(funame);
            childEntry.Invoke("SetPassword", new object[] { upw });            
            childEntry.Invoke("Put", new object[] { "Description", des });
            childEntry.Invoke("Put", new object[] { "UserFlags", 66049 });
            childEntry.CommitChanges();
            DirectoryEntry groupEntry = entry.Children.Find(group, "group");
            if (groupEntry.Name != string.Empty)
            {
              // Adds the new account to the named group by its Path, then commits the group.
              groupEntry.Invoke("Add", new object[] { childEntry.Path });
              groupEntry.CommitChanges();
            }
            groupEntry.Close();
            childEntry.Close();
            entry.Close();
            return "成功";
        }

        /// <summary>
        /// Finds the user by name and deletes the account through the parent's Remove.
        /// </summary>
        public static string DelUser(string domain,string user)
        {
            DirectoryEntry entry = new DirectoryEntry(domain);
            DirectoryEntry childEntry = entry.Children.Find(user, "User");
            entry.Children.Remove(childEntry);
            childEntry.Close();
            entry.Close();
            return "成功";

        }

        /// <summary>
        /// Applies the same classification as UserList to a single account and leaves four entries
        /// in Name. The only return value is 成功, reached once the lookup succeeds.
        /// </summary>
        public static string SearchofUser(string domain,string user)
        {
            DirectoryEntry entry = new DirectoryEntry(domain);
            Name.Clear();
            DirectoryEntry childEntry = entry.Children.Find(user, "User");
            string userflag = childEntry.Properties["UserFlags"].Value.ToString();          

            if (userflag.Substring(3) == "15" || userflag.Substring(3) == "83" || userflag.Substring(3) == "47" || userflag.Substring(3) == "51" || userflag == "515")
            {
                userflag = "停用";
            }
            else if (userflag.Substring(3) == "13")
            {
                userflag = "啟用";
            }
            else
                userflag = "啟用";
            Name.Add(childEntry.Name);
            Name.Add(childEntry.Properties["FullName"].Value.ToString());
            Name.Add(childEntry.Properties["Description"].Value.ToString());
            Name.Add(userflag);
            childEntry.Close();
            entry.Close();
            return "成功";

        }

        /// <summary>
        /// Leaves the group's name and Description in Name as two entries.
        /// </summary>
        public static string SearchofGroup(string domain, string group)
        {
            DirectoryEntry entry = new DirectoryEntry(domain);
            Name.Clear();
            DirectoryEntry childEntry = entry.Children.Find(group, "group");
            Name.Add(childEntry.Name);
            Name.Add(childEntry.Properties["Description"].Value.ToString());
            childEntry.Close();
            entry.Close();
            return "成功";

        }

        /// <summary>
        /// Deletes the group found by name through the parent's Remove. Only the group entry is
        /// removed; the member accounts remain.
        /// </summary>
        public static string DelGroup(string domain, string group)
        {
            DirectoryEntry entry = new DirectoryEntry(domain);
            DirectoryEntry childEntry = entry.Children.Find(group, "group");
            entry.Children.Remove(childEntry);
            childEntry.Close();
            entry.Close();
            return "成功";

        }

        /// <summary>
        /// Refuses the group named exactly Users and returns a message instead. From any other
        /// group, the user is removed by Path and the change is committed.
        /// </summary>
        public static string DelUserfromGroup(string domain, string user,string group)
        {
            if (group != "Users")
            {
                DirectoryEntry entry = new DirectoryEntry(domain);
                DirectoryEntry childEntry = entry.Children.Find(group, "group");
                DirectoryEntry userEntry = entry.Children.Find(user, "User");
                childEntry.Invoke("Remove", new object[] { userEntry.Path });
                childEntry.CommitChanges();
                userEntry.Close();
                childEntry.Close();
                entry.Close();
                return "成功";
            }
            else
                return "失敗,請勿選擇Users群組";
        }

        /// <summary>
        /// The group and the user are both looked up by name under the same domain path, and the
        /// user's Path is passed to the group's Add. ProcessGroupAndUserFromExcel calls this for
        /// each row it places in a group.
        /// </summary>
        public static string AddUserToGroup(string domain, string user, string group)
        {
            DirectoryEntry entry = new DirectoryEntry(domain);
            DirectoryEntry childEntry = entry.Children.Find(group, "group");
            DirectoryEntry userEntry = entry.Children.Find(user, "User");
            childEntry.Invoke("Add", new object[] { userEntry.Path });
            childEntry.CommitChanges();
            userEntry.Close();
            childEntry.Close();
            entry.Close();
            return "成功";
        }

        /// <summary>
        /// Sets the password only when the found user has a non-empty Name, and returns 失敗
        /// otherwise. The three Modify methods below follow the same pattern, using Put on
        /// Description or FullName.
        /// </summary>
        public static string ModifyPW(string domain, string user, string pw)
        {
            DirectoryEntry entry = new DirectoryEntry(domain);
            DirectoryEntry childEntry = entry.Children.Find(user, "User");
            if (childEntry.Name != string.Empty)
            {
                childEntry.Invoke("SetPassword", new object[] { pw });
                childEntry.CommitChanges();
                childEntry.Close();
                entry.Close();
                return "成功";
            }
            else
                return "失敗";
        }

        public static string ModifydesforUser(string domain, string user, string des)
        {
            DirectoryEntry entry = new DirectoryEntry(domain);
            DirectoryEntry childEntry = entry.Children.Find(user, "User");
            if (childEntry.Name != string.Empty)
            {
                childEntry.Invoke("Put", new object[] { "Description", des });
                childEntry.CommitChanges();
                childEntry.Close();
                entry.Close();
                return "成功";
            }
            else
                return "失敗";
        }

        public static string ModifyFullName(string domain, string user, string fu)
        {
            DirectoryEntry entry = new DirectoryEntry(domain);
            DirectoryEntry childEntry = entry.Children.Find(user, "User");
            if (childEntry.Name != string.Empty)
            {
                childEntry.Invoke("Put", new object[] { "FullName", fu });
                childEntry.CommitChanges();
                childEntry.Close();
                entry.Close();
                return "成功";
            }
            else
                return "失敗";
        }

        /// <summary>
        /// Same pattern, applied to a group found by name.
        /// </summary>
        public static string ModifydesforGroup(string domain, string gp,string des)
        {
            DirectoryEntry entry = new DirectoryEntry(domain);
            DirectoryEntry childEntry = entry.Children.Find(gp, "group");
            if (childEntry.Name != string.Empty)
            {
                childEntry.Invoke("Put", new object[] { "Description", des });
                childEntry.CommitChanges();
                childEntry.Close();
                entry.Close();
                return "成功";
            }
            else
                return "失敗";
        }

        /// <summary>
        /// Walks the flat list four entries at a time, one row per step. A count that is not a
        /// multiple of four throws at the last, partial row.
        /// </summary>
        public static void PutLVforUser(List<string> result,ListView lv)
        {
            string[] arr = new string[4];
            for (int i =0;i<result.Count;i+=4)
            {
                arr[0] = result[i];
                arr[1] = result[i+1];
                arr[2] = result[i+2];
                arr[3] = result[i+3];
                var lvi = new ListViewItem(arr);
                lv.Items.Add(lvi);   
            }

        }

        /// <summary>
        /// Two entries per row; an odd count throws on the last row.
        /// </summary>
        public static void PutLVforGroup(List<string> result, ListView lv)
        {
            string[] arr = new string[2];
            for (int i = 0; i < result.Count; i += 2)
            {
                arr[0] = result[i];
                arr[1] = result[i + 1];
                var lvi = new ListViewItem(arr);
                lv.Items.Add(lvi);
            }

        }

        /// <summary>
        /// Each letter in gpright adds rights: R adds Read and ReadAndExecute, C adds
        /// ChangePermissions and Modify, W adds Write, and F adds FullControl. RWC from
        /// ConvertAutho therefore yields the first three sets combined. Letters are found anywhere
        /// in the text, and case matters.
        /// </summary>
        public static string AddDirectorySecurity(string path, string gp, string gpright)
        {
            FileSystemRights Rights = new FileSystemRights();                      
            if (gpright.IndexOf("R")>=0)
            {
                Rights |= FileSystemRights.Read;
                Rights |= FileSystemRights.ReadAndExecute;
            }
            if (gpright.IndexOf("C") >= 0)
            {
                Rights |= FileSystemRights.ChangePermissions;
                Rights |= FileSystemRights.Modify;
            }
            if (gpright.IndexOf("W") >= 0)
            {            
                Rights |= FileSystemRights.Write;
            }
            if (gpright.IndexOf("F") >= 0)
            {
                Rights |= FileSystemRights.FullControl;
            }
            bool isModified;
            DirectoryInfo dInfo = new DirectoryInfo(path);//获取文件夹描述
            DirectorySecurity dSecurity = dInfo.GetAccessControl();//获取文件夹的安全设置
            // The rule is inherited by subfolders and files, and PropagationFlags.None applies it
            // to the folder itself as well.
            InheritanceFlags IFlags = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            FileSystemAccessRule addRule = new FileSystemAccessRule(gp, Rights, IFlags, PropagationFlags.None, AccessControlType.Allow);
            // The change is made only in the in-memory DirectorySecurity; SetAccessControl writes
            // it back to the folder.
            dSecurity.ModifyAccessRule(AccessControlModification.Add, addRule, out isModified);//设置访问规则
            dInfo.SetAccessControl(dSecurity);//应用到文件夹
            return "成功";
        }

        /// <summary>
        /// Removes every Allow rule and every Deny rule whose identity is name. RemoveAccessRuleAll
        /// matches on identity and rule type, so the FullControl in the two rules does not limit
        /// what is removed. Returns 失敗 when the folder does not exist.
        /// </summary>
        public static string RemoveDirectory(string path, string name)
        {

            DirectoryInfo directoryInfo = new DirectoryInfo(path);
            if (directoryInfo.Exists)
            {
                var account = new NTAccount(Environment.MachineName, name);
                DirectorySecurity dSecurity = directoryInfo.GetAccessControl();
                var accessRuleAllow = new FileSystemAccessRule(name, FileSystemRights.FullControl, AccessControlType.Allow);
                var accessRuleDeny = new FileSystemAccessRule(name, FileSystemRights.FullControl, AccessControlType.Deny);
                var inheritanceFlags = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
                var propagationFlags = PropagationFlags.NoPropagateInherit | PropagationFlags.InheritOnly;
                dSecurity.AccessRuleFactory(account, (int)(FileSystemRights.FullControl & ~FileSystemRights.Synchronize), false, inheritanceFlags, propagationFlags, AccessControlType.Allow);

                dSecurity.RemoveAccessRuleAll(accessRuleAllow);
                dSecurity.RemoveAccessRuleAll(accessRuleDeny);

                directoryInfo.SetAccessControl(dSecurity);
                return "成功";
            }
            else
                return "失敗";
        }
        
        /// <summary>
        /// Lists the directory groups that hold rules on the folder, counting both explicit and
        /// inherited rules. Each rule's account is translated to a DOMAIN\name form and cut after
        /// the backslash. Rules whose account name has no backslash are skipped.
        /// </summary>
        public static string[] DirectorylistofGroup(string domain,string path, ListView lv6)
        {       
            string userid = "";
            int indx = 0;
            string[] arr = new string[3];
            
            DirectorySecurity dirSecure = Directory.GetAccessControl(path, AccessControlSections.All);//获取文件夹安全访问规则
            foreach (FileSystemAccessRule accessrule in dirSecure.GetAccessRules(true, true, typeof(NTAccount)))
            {
                indx = accessrule.IdentityReference.Value.IndexOf("\\");
                if (indx > 0)
                {
                     userid = accessrule.IdentityReference.Value.Substring(indx + 1);
                     DirectoryEntry entry = new DirectoryEntry(domain);
                     // For each rule, all children of the domain entry are enumerated. A row is
                     // added when a Group child has the same name, other than SYSTEM and
                     // Administrators, so a group with several rules on the folder gives several
                     // rows. The rights column is the enum's ToString, such as ReadAndExecute,
                     // Synchronize.
                     foreach (DirectoryEntry childEntry in entry.Children)
                     {
                            if (userid != string.Empty && childEntry.SchemaClassName == "Group" && childEntry.Name == userid && userid != "SYSTEM" && userid != "Administrators")
                            {                              
                                    arr[0] = userid.Trim();
                                    if (!string.IsNullOrEmpty(accessrule.FileSystemRights.ToString().Trim()))
                                    {
                                        arr[1] = accessrule.FileSystemRights.ToString().Trim();
                                        arr[2] = path;
                                    }
                                    var lvi = new ListViewItem(arr);
                                    lv6.Items.Add(lvi);                                            
                            }                      
                     }                   
                     entry.Close();
                }
            }
            // The array is reused for every row, so the returned array holds the last match, or
            // three nulls when nothing matched.
            return arr;
        }

        /// <summary>
        /// Same steps as DirectorylistofGroup, giving the same rows and the same return value.
        /// </summary>
        public static string[] OneDirectoryofGroup(string domain, string path, ListView lv6)
        {
            string userid = "";
            int indx = 0;
            string[] arr = new string[3];

            DirectorySecurity dirSecure = Directory.GetAccessControl(path, AccessControlSections.All);//获取文件夹安全访问规则
            foreach (FileSystemAccessRule accessrule in dirSecure.GetAccessRules(true, true, typeof(NTAccount)))
            {
                indx = accessrule.IdentityReference.Value.IndexOf("\\");
                if (indx > 0)
                {
                    userid = accessrule.IdentityReference.Value.Substring(indx + 1);
                    DirectoryEntry entry = new DirectoryEntry(domain);
                    foreach (DirectoryEntry childEntry in entry.Children)
                    {
                        if (userid != string.Empty && childEntry.SchemaClassName == "Group" && childEntry.Name == userid && userid != "SYSTEM" && userid != "Administrators")
                        {
                            arr[0] = userid.Trim();
                            if (!string.IsNullOrEmpty(accessrule.FileSystemRights.ToString().Trim()))
                            {
                                arr[1] = accessrule.FileSystemRights.ToString().Trim();
                                arr[2] = path;
                            }
                            var lvi = new ListViewItem(arr);
                            lv6.Items.Add(lvi);
                        }
                    }
                    entry.Close();
                }
            }
            return arr;
        }

        /// <summary>
        /// Returns 存在 when the folder exists and 不存在 otherwise. An empty or invalid path counts as
        /// not existing.
        /// </summary>
        public static string GetDirectory(string path)
        {
            if (Directory.Exists(path))
                return "存在";
            else
                return "不存在";
        }

    }
}
