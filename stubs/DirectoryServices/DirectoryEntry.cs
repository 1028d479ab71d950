// Stand-in for System.DirectoryServices (Windows only) over the JSON directory of DirectoryStore.cs: only the
// types and members the program calls.
using System.Collections;
using System.Collections.Specialized;
using System.Runtime.InteropServices;

namespace System.DirectoryServices
{
    [Flags]
    public enum AuthenticationTypes { None = 0, Secure = 1 }

    public enum SearchScope { Base = 0, OneLevel = 1, Subtree = 2 }

    public class DirectoryServicesCOMException : COMException
    {
        public DirectoryServicesCOMException(string message, int errorCode) : base(message, errorCode) { }
    }

    /// <summary>
    /// An object of the directory. It binds on first use: a wrong password, a server outside the domain or a
    /// missing DN fail then, as AD does. Property edits are staged until CommitChanges; Rename and MoveTo act at once.
    /// </summary>
    public class DirectoryEntry : IDisposable
    {
        private readonly string _password;
        private readonly string _server;
        private PropertyCollection _properties;
        internal bool IsNew { get; private set; }
        internal string SchemaClass { get; }
        internal string Dn { get; set; }

        public DirectoryEntry(string path, string username, string password, AuthenticationTypes authenticationType)
        {
            var rest = path.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase) ? path.Substring(7) : path;
            var slash = rest.IndexOf('/');
            _server = slash >= 0 ? rest.Substring(0, slash) : string.Empty;
            Dn = slash >= 0 ? rest.Substring(slash + 1) : rest;
            Username = username;
            _password = password;
        }

        internal DirectoryEntry(DirectoryEntry from, string dn, string schemaClass = null)
            : this("LDAP://" + from._server + "/" + dn, from.Username, from._password, AuthenticationTypes.Secure)
        {
            IsNew = schemaClass != null;
            SchemaClass = schemaClass;
        }

        public string Username { get; }

        public string Name { get { Bind(); return DnName.Rdn(Dn); } }

        public PropertyCollection Properties { get { Bind(); return _properties ??= new PropertyCollection(this); } }

        public DirectoryEntry Parent { get { Bind(); return new DirectoryEntry(this, DnName.Parent(Dn)); } }

        public DirectoryEntries Children { get { Bind(); return new DirectoryEntries(this); } }

        internal void Bind()
        {
            if (!DirectoryStore.Serves(_server)) throw new DirectoryServicesCOMException("The server is not operational.", unchecked((int)0x8007203A));
            if (!DirectoryStore.CheckCredentials(Username, _password)) throw new DirectoryServicesCOMException("The user name or password is incorrect.", unchecked((int)0x8007052E));
            if (!IsNew && DirectoryStore.Get(Dn) == null) throw DirectoryStore.NoSuchObject();
        }

        public void RefreshCache()
        {
            Bind();
            _properties = null;
        }

        public void CommitChanges()
        {
            Bind();
            DirectoryStore.Change(objects =>
            {
                var obj = DirectoryStore.Find(objects, Dn);
                if (IsNew)
                {
                    if (obj != null) throw new DirectoryServicesCOMException("The object already exists.", unchecked((int)0x80071392));
                    if (DirectoryStore.Find(objects, DnName.Parent(Dn)) == null) throw DirectoryStore.NoSuchObject();
                    obj = new DirObject { DN = Dn };
                    obj.Attributes["objectClass"] = ClassChain(SchemaClass);
                    objects.Add(obj);
                }
                _properties?.Apply(obj);
            });
            IsNew = false;
            _properties = null;
        }

        internal static List<object> ClassChain(string schemaClass) => schemaClass.ToLowerInvariant() switch
        {
            "user" => new List<object> { "top", "person", "organizationalPerson", "user" },
            _ => new List<object> { "top", schemaClass }
        };

        public void Rename(string newName)
        {
            Bind();
            var newDn = newName + "," + DnName.Parent(Dn);
            DirectoryStore.Change(objects => DirectoryStore.Relocate(objects, Dn, newDn));
            Dn = newDn;
        }

        public void MoveTo(DirectoryEntry newParent)
        {
            Bind();
            var newDn = DnName.Rdn(Dn) + "," + newParent.Dn;
            DirectoryStore.Change(objects => DirectoryStore.Relocate(objects, Dn, newDn));
            Dn = newDn;
        }

        /// <summary>ADSI properties such as TerminalServicesHomeDirectory are kept as attributes of that name.</summary>
        public object InvokeGet(string propertyName) => Properties[propertyName].Value;

        public void InvokeSet(string propertyName, params object[] args) => Properties[propertyName].Value = args.Length == 1 ? args[0] : args;

        public void Close() { }

        public void Dispose() { }
    }

    public class DirectoryEntries
    {
        private readonly DirectoryEntry _parent;

        internal DirectoryEntries(DirectoryEntry parent) => _parent = parent;

        /// <summary>A new child, created by its first CommitChanges.</summary>
        public DirectoryEntry Add(string name, string schemaClassName) => new DirectoryEntry(_parent, name + "," + _parent.Dn, schemaClassName);

        public void Remove(DirectoryEntry entry)
        {
            DirectoryStore.Change(objects =>
            {
                if (DirectoryStore.Find(objects, entry.Dn) == null || !DnName.Same(DnName.Parent(entry.Dn), _parent.Dn)) throw DirectoryStore.NoSuchObject();
                if (objects.Any(o => DnName.IsUnder(o.DN, entry.Dn))) throw new DirectoryServicesCOMException("The operation can be performed only on a leaf object.", unchecked((int)0x8007208C));
                DirectoryStore.Delete(objects, entry.Dn);
            });
        }
    }

    public class PropertyCollection
    {
        private static readonly HashSet<string> RdnOwned = new(StringComparer.OrdinalIgnoreCase) { "name", "cn", "distinguishedName" };
        private readonly DirectoryEntry _entry;
        private readonly Dictionary<string, PropertyValueCollection> _values = new(StringComparer.OrdinalIgnoreCase);

        internal PropertyCollection(DirectoryEntry entry) => _entry = entry;

        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                if (!_values.TryGetValue(propertyName, out var values))
                {
                    var stored = _entry.IsNew ? new List<object>() : DirectoryStore.Values(_entry.Dn, propertyName);
                    _values[propertyName] = values = new PropertyValueCollection(propertyName, stored);
                }
                return values;
            }
        }

        /// <summary>Writes the staged edits; the RDN-owned name, cn and distinguishedName change only by Rename.</summary>
        internal void Apply(DirObject obj)
        {
            foreach (var values in _values.Values.Where(v => v.Edits.Count > 0))
            {
                // Edits to name, cn and distinguishedName are dropped without an error here, while
                // AD refuses a modify of an object's RDN attribute.
                if (RdnOwned.Contains(values.Name)) continue;
                var current = obj.Attributes.TryGetValue(values.Name, out var list) ? list : new List<object>();
                foreach (var (op, value) in values.Edits)
                {
                    if (op == "set") current = ((List<object>)value).ToList();
                    else if (op == "add")
                    {
                        if (current.Any(v => Same(v, value))) throw new DirectoryServicesCOMException("The object already exists.", unchecked((int)0x80071392));
                        current.Add(value);
                    }
                    else if (!current.Any(v => Same(v, value))) throw new DirectoryServicesCOMException("The server is unwilling to process the request.", unchecked((int)0x80072035));
                    else current.RemoveAll(v => Same(v, value));
                }
                if (current.Count > 0) obj.Attributes[values.Name] = current;
                else obj.Attributes.Remove(values.Name);
            }
        }

        private static bool Same(object a, object b) => string.Equals(a?.ToString(), b?.ToString(), StringComparison.OrdinalIgnoreCase);
    }

    public class PropertyValueCollection : IEnumerable
    {
        private List<object> _values;
        internal string Name { get; }
        internal List<(string Op, object Value)> Edits { get; } = new();

        internal PropertyValueCollection(string name, List<object> values)
        {
            Name = name;
            _values = values;
        }

        /// <summary>Null when empty, the value when single, an array when several.</summary>
        public object Value
        {
            get => _values.Count == 0 ? null : _values.Count == 1 ? _values[0] : _values.ToArray();
            set
            {
                _values = value == null ? new List<object>() : value is object[] many ? many.ToList() : new List<object> { value };
                Edits.Add(("set", _values.ToList()));
            }
        }

        public int Add(object value)
        {
            _values.Add(value);
            Edits.Add(("add", value));
            return _values.Count - 1;
        }

        public void Remove(object value)
        {
            _values.Remove(value);
            Edits.Add(("remove", value));
        }

        public void Clear() => Value = null;

        public IEnumerator GetEnumerator() => _values.GetEnumerator();
    }

    public class DirectorySearcher : IDisposable
    {
        private readonly DirectoryEntry _root;

        public DirectorySearcher(DirectoryEntry searchRoot) => _root = searchRoot;

        public string Filter { get; set; } = "(objectClass=*)";
        public SearchScope SearchScope { get; set; } = SearchScope.Subtree;
        public StringCollection PropertiesToLoad { get; } = new();

        public SearchResultCollection FindAll()
        {
            _root.Bind();
            var match = LdapFilter.Parse(Filter);
            var found = DirectoryStore.Read(objects => objects.Where(o =>
                (SearchScope == SearchScope.Base ? DnName.Same(o.DN, _root.Dn)
                : SearchScope == SearchScope.OneLevel ? DnName.Same(DnName.Parent(o.DN), _root.Dn)
                : DnName.Same(o.DN, _root.Dn) || DnName.IsUnder(o.DN, _root.Dn)) && match(o)).Select(o => o.DN).ToList());
            return new SearchResultCollection(found.Select(dn => new SearchResult(new DirectoryEntry(_root, dn))).ToList());
        }

        public void Dispose() { }
    }

    public class SearchResultCollection : IEnumerable
    {
        private readonly List<SearchResult> _results;

        internal SearchResultCollection(List<SearchResult> results) => _results = results;

        public int Count => _results.Count;
        public SearchResult this[int index] => _results[index];
        public IEnumerator GetEnumerator() => _results.GetEnumerator();
    }

    public class SearchResult
    {
        private readonly DirectoryEntry _entry;

        internal SearchResult(DirectoryEntry entry) => _entry = entry;

        public DirectoryEntry GetDirectoryEntry() => new DirectoryEntry(_entry, _entry.Dn);

        public ResultPropertyCollection Properties => new(_entry);
    }

    public class ResultPropertyCollection
    {
        private readonly DirectoryEntry _entry;

        internal ResultPropertyCollection(DirectoryEntry entry) => _entry = entry;

        /// <summary>
        /// Every stored attribute can be read here whatever PropertiesToLoad holds. A real search
        /// that lists properties returns only those, along with ADsPath.
        /// </summary>
        public ResultPropertyValueCollection this[string name] => new(DirectoryStore.Values(_entry.Dn, name));
    }

    public class ResultPropertyValueCollection : IEnumerable
    {
        private readonly List<object> _values;

        internal ResultPropertyValueCollection(List<object> values) => _values = values;

        public object this[int index] => _values[index];
        public IEnumerator GetEnumerator() => _values.GetEnumerator();
    }
}
