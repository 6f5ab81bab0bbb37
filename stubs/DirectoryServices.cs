// Stand-in for System.DirectoryServices over ADSI's WinNT provider, which Mono lacks (there it
// knows only LDAP). It keeps this machine's local users and groups in accounts.xml beside the
// program, which the build seeds from stubs/accounts.xml, and holds only what src/logic calls.
using System.Collections;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace System.DirectoryServices
{
    public class DirectoryEntry
    {
        static readonly string file = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.xml");
        string path;
        XElement computer, element;

        public DirectoryEntry(string path)
        {
            this.path = path;
        }

        public DirectoryEntry(object adsObject)
        {
            var entry = (DirectoryEntry)adsObject;
            path = entry.path;
            computer = entry.computer;
            element = entry.element;
        }

        internal DirectoryEntry(XElement computer, XElement element)
        {
            this.computer = computer;
            this.element = element;
            path = "WinNT://" + Environment.MachineName + "/" + Name;
        }

        public string Username { get; set; }
        public string Password { get; set; }
        public string Path { get { return path; } }
        public string Name { get { return (string)Bind().Attribute("Name"); } }
        public string SchemaClassName { get { return Bind().Name.LocalName; } }
        public PropertyCollection Properties { get { return new PropertyCollection(Bind()); } }
        public DirectoryEntries Children { get { return new DirectoryEntries(Bind()); } }

        /// <summary>Where Username is set, binding is a logon with it and Password.</summary>
        public string NativeGuid
        {
            get
            {
                Bind();
                // This stub checks Username and Password only when NativeGuid is read;
                // DirectoryEntry applies the credentials on every bind, so reading Properties or
                // Children with wrong ones would fail there but succeeds here.
                if (Username != null && !computer.Elements("User").Any(u => HasName(u, Username) && (string)u.Attribute("Password") == Password))
                    throw new COMException("The user name or password is incorrect.", unchecked((int)0x8007052E));
                return (string)computer.Attribute("Guid");
            }
        }

        public object Invoke(string methodName, params object[] args)
        {
            switch (methodName)
            {
                case "Put":
                    Bind().SetAttributeValue((string)args[0], args[1]);
                    return null;
                case "SetPassword":
                    Bind().SetAttributeValue("Password", args[0]);
                    return null;
                case "Members":
                    return Bind().Elements("Member").Select(m => new DirectoryEntry(computer, Account(computer, "User", m.Value))).ToList();
                case "Groups":
                    return computer.Elements("Group").Where(g => g.Elements("Member").Any(m => HasName(Bind(), m.Value)))
                        .Select(g => new DirectoryEntry(computer, g)).ToList();
                case "Add":
                case "Remove":
                    string memberPath = (string)args[0];
                    string user = (string)Account(computer, "User", memberPath.Substring(memberPath.LastIndexOf('/') + 1)).Attribute("Name");
                    XElement member = Bind().Elements("Member").FirstOrDefault(m => m.Value == user);
                    if (methodName == "Add" && member != null)
                        throw new COMException("The specified account name is already a member of the group.", unchecked((int)0x80070562));
                    if (methodName == "Remove" && member == null)
                        throw new COMException("The specified account name is not a member of the group.", unchecked((int)0x80070561));
                    if (member == null)
                        element.Add(new XElement("Member", user));
                    else
                        member.Remove();
                    Save(computer);
                    return null;
            }
            throw new COMException("Unknown name.", unchecked((int)0x80020006));
        }

        /// <summary>Stores a new account, or what was put on one.</summary>
        public void CommitChanges()
        {
            if (element.Parent == null)
            {
                if (string.IsNullOrEmpty(Name) || computer.Elements().Any(a => HasName(a, Name)))
                    throw new COMException("The account name is empty or already in use.", unchecked((int)0x800708B0));
                computer.Add(element);
            }
            Save(computer);
        }

        /// <summary>
        /// Does nothing in this stub, whereas the library's Close releases the underlying ADSI
        /// object.
        /// </summary>
        public void Close()
        {
        }

        internal static void Save(XElement computer)
        {
            computer.Document.Save(file);
        }

        internal static XElement Account(XElement computer, string schemaClassName, string name)
        {
            XElement account = computer.Elements().FirstOrDefault(a => a.Name.LocalName.Equals(schemaClassName, StringComparison.OrdinalIgnoreCase) && HasName(a, name));
            if (account == null)
                throw new COMException("The " + schemaClassName.ToLower() + " name could not be found.", unchecked((int)0x800708AC));
            return account;
        }

        internal static bool HasName(XElement account, string name)
        {
            return string.Equals((string)account.Attribute("Name"), name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Reads the store at the first use of a path WinNT://MACHINE,computer.</summary>
        XElement Bind()
        {
            if (computer == null)
            {
                string machine = path.StartsWith("WinNT://") ? path.Substring(8).Split(',', '/')[0] : "";
                // This stub binds only to this machine's own name, whereas the WinNT provider can
                // also bind to other computers on the network.
                if (!machine.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                    throw new COMException("The network path was not found.", unchecked((int)0x80070035));
                computer = element = XDocument.Load(file).Root;
            }
            return element;
        }
    }

    public class DirectoryEntries : IEnumerable
    {
        XElement computer;

        internal DirectoryEntries(XElement computer)
        {
            this.computer = computer;
        }

        public IEnumerator GetEnumerator()
        {
            return computer.Elements().Select(a => new DirectoryEntry(computer, a)).ToList().GetEnumerator();
        }

        public DirectoryEntry Find(string name, string schemaClassName)
        {
            return new DirectoryEntry(computer, DirectoryEntry.Account(computer, schemaClassName, name));
        }

        /// <summary>The new account is stored by its CommitChanges.</summary>
        public DirectoryEntry Add(string name, string schemaClassName)
        {
            string type = schemaClassName.Equals("User", StringComparison.OrdinalIgnoreCase) ? "User" : "Group";
            return new DirectoryEntry(computer, new XElement(type, new XAttribute("Name", name)));
        }

        /// <summary>Deletes the account and its memberships.</summary>
        public void Remove(DirectoryEntry entry)
        {
            XElement account = DirectoryEntry.Account(computer, entry.SchemaClassName, entry.Name);
            computer.Elements("Group").Elements("Member").Where(m => m.Value == entry.Name).Remove();
            account.Remove();
            DirectoryEntry.Save(computer);
        }
    }

    public class PropertyCollection
    {
        XElement account;

        internal PropertyCollection(XElement account)
        {
            this.account = account;
        }

        public PropertyValueCollection this[string propertyName]
        {
            get { return new PropertyValueCollection(account, propertyName); }
        }
    }

    public class PropertyValueCollection
    {
        XElement account;
        string name;

        internal PropertyValueCollection(XElement account, string name)
        {
            this.account = account;
            this.name = name;
        }

        /// <summary>A property never set reads as "", as ADSI gives a string property.</summary>
        public object Value
        {
            get { return (string)account.Attribute(name) ?? ""; }
        }

        public void Add(object value)
        {
            account.SetAttributeValue(name, value);
        }
    }
}
