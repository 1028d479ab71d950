// Stand-in for System.DirectoryServices.AccountManagement (Windows only) over the JSON directory of
// DirectoryStore.cs: only the types and members the program calls. A principal and its underlying
// DirectoryEntry are one object, so renames and moves made through the entry are seen by the principal.
using System.Collections;
using System.DirectoryServices;
using System.Security.Authentication;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType { Machine = 0, Domain = 1, ApplicationDirectory = 2 }

    [Flags]
    public enum ContextOptions { Negotiate = 1, SimpleBind = 2, SecureSocketLayer = 4, Signing = 8, Sealing = 16, ServerBind = 32 }

    public enum IdentityType { SamAccountName = 0, Name = 1, UserPrincipalName = 2, DistinguishedName = 3, Sid = 4, Guid = 5 }

    public class PrincipalException : Exception
    {
        public PrincipalException(string message) : base(message) { }
    }

    public class PrincipalOperationException : PrincipalException
    {
        public PrincipalOperationException(string message) : base(message) { }
    }

    public class PrincipalServerDownException : PrincipalException
    {
        public PrincipalServerDownException(string message) : base(message) { }
    }

    /// <summary>A domain, optionally narrowed to a container; searches and new accounts stay within it.</summary>
    public class PrincipalContext : IDisposable
    {
        internal string Container { get; }
        internal string User { get; }
        internal string Password { get; }

        public PrincipalContext(ContextType contextType, string name) : this(contextType, name, null, ContextOptions.Negotiate, null, null) { }

        public PrincipalContext(ContextType contextType, string name, string userName, string password) : this(contextType, name, null, ContextOptions.Negotiate, userName, password) { }

        public PrincipalContext(ContextType contextType, string name, string container, string userName, string password) : this(contextType, name, container, ContextOptions.Negotiate, userName, password) { }

        public PrincipalContext(ContextType contextType, string name, string container, ContextOptions options, string userName, string password)
        {
            // A null or empty name throws PrincipalServerDownException in this stub. The real
            // class with ContextType.Domain and no name uses a domain controller of the running
            // user's domain.
            if (!DirectoryStore.Serves(name) || string.IsNullOrEmpty(name)) throw new PrincipalServerDownException("The server could not be contacted.");
            Container = string.IsNullOrEmpty(container) ? DnName.FromDomain(DirectoryStore.Domain) : container;
            User = userName;
            Password = password;
        }

        /// <summary>The entry of a DN with this context's credentials, after checking the bind and the container.</summary>
        internal DirectoryEntry Entry(string dn)
        {
            if (!DirectoryStore.CheckCredentials(User, Password)) throw new AuthenticationException("The user name or password is incorrect.");
            if (DirectoryStore.Get(Container) == null) throw new PrincipalOperationException("There is no such object on the server.");
            return new DirectoryEntry("LDAP:///" + dn, User, Password, AuthenticationTypes.Secure);
        }

        internal IEnumerable<string> Find(Func<DirObject, bool> match) => DirectoryStore.Read(objects =>
            objects.Where(o => (DnName.Same(o.DN, Container) || DnName.IsUnder(o.DN, Container)) && match(o)).Select(o => o.DN).ToList());

        public void Dispose() { }
    }

    public abstract class Principal : IDisposable
    {
        // Values set on a principal that is not saved yet, or on a query-by-example template.
        internal readonly Dictionary<string, object> Staged = new(StringComparer.OrdinalIgnoreCase);
        internal PrincipalContext Context { get; }
        internal DirectoryEntry Entry { get; set; }

        protected Principal(PrincipalContext context) => Context = context ?? throw new ArgumentNullException(nameof(context));

        internal abstract string ObjectClass { get; }

        internal object Get(string attribute) => Entry != null ? Entry.Properties[attribute].Value : Staged.GetValueOrDefault(attribute);

        internal void Set(string attribute, object value)
        {
            if (Entry != null) Entry.Properties[attribute].Value = string.IsNullOrEmpty(value as string) ? null : value;
            else Staged[attribute] = value;
        }

        public string DistinguishedName => Entry?.Dn;
        public string Name { get => Entry != null ? DnName.Value(Entry.Dn) : Get("name") as string; set => Set("name", value); }
        public string SamAccountName { get => Get("sAMAccountName") as string; set => Set("sAMAccountName", value); }
        public string Description { get => Get("description") as string; set => Set("description", value); }
        public string UserPrincipalName { get => Get("userPrincipalName") as string; set => Set("userPrincipalName", value); }

        public object GetUnderlyingObject() => Entry ?? throw new InvalidOperationException("The principal has not been saved.");

        /// <summary>The groups the principal is a direct member of, and the primary group "Domain Users" for users.</summary>
        public PrincipalSearchResult<Principal> GetGroups(PrincipalContext context)
        {
            context.Entry(Entry.Dn);
            var dns = DirectoryStore.Read(objects => objects.Where(o => o.Is("group") && (o.Values("member").Any(m => DnName.Same(m?.ToString(), Entry.Dn))
                || this is UserPrincipal && DnName.Value(o.DN) == "Domain Users")).Select(o => o.DN).ToList());
            return new PrincipalSearchResult<Principal>(dns.Select(dn => (Principal)new GroupPrincipal(context) { Entry = context.Entry(dn) }));
        }

        /// <summary>Creates a new principal as CN=&lt;name or sAMAccountName&gt; in the context's container, or writes the staged changes.</summary>
        public virtual void Save()
        {
            if (Entry == null)
            {
                var rdn = "CN=" + (Staged.GetValueOrDefault("name") ?? Staged.GetValueOrDefault("sAMAccountName"));
                var entry = Context.Entry(Context.Container).Children.Add(rdn, ObjectClass);
                foreach (var (attribute, value) in Staged.Where(s => s.Value != null && s.Key != "name"))
                {
                    entry.Properties[attribute].Value = value;
                }
                entry.CommitChanges();
                Entry = Context.Entry(entry.Dn);
            }
            else
            {
                Entry.CommitChanges();
            }
        }

        public void Delete() => DirectoryStore.Change(objects => DirectoryStore.Delete(objects, Entry.Dn));

        public void Dispose() { }

        internal static T FindByIdentity<T>(PrincipalContext context, IdentityType identityType, string identityValue, Func<PrincipalContext, T> create) where T : Principal
        {
            var probe = create(context);
            context.Entry(context.Container);
            // Sid and Guid identities fall to the last arm here and are compared with the object's
            // RDN value, whereas the real class matches objectSid or objectGUID. When several
            // objects match, this stub takes the first, where the real FindByIdentity throws
            // MultipleMatchesException.
            var dn = context.Find(o => o.Is(probe.ObjectClass) && !o.Is("computer") && (identityType switch
            {
                IdentityType.DistinguishedName => DnName.Same(o.DN, identityValue),
                IdentityType.SamAccountName => o.Has("sAMAccountName", identityValue.Split('\\')[^1]),
                IdentityType.UserPrincipalName => o.Has("userPrincipalName", identityValue),
                _ => string.Equals(DnName.Value(o.DN), identityValue, StringComparison.OrdinalIgnoreCase)
            })).FirstOrDefault();
            if (dn == null) return null;
            probe.Entry = context.Entry(dn);
            return probe;
        }
    }

    public class UserPrincipal : Principal
    {
        private bool? _enabled;
        private string _password;
        private bool? _passwordNeverExpires;
        private bool? _userCannotChangePassword;
        private bool? _allowReversible;
        private bool _expireNow;

        public UserPrincipal(PrincipalContext context) : base(context) { }

        public UserPrincipal(PrincipalContext context, string samAccountName, string password, bool enabled) : base(context)
        {
            SamAccountName = samAccountName;
            _password = password;
            _enabled = enabled;
        }

        internal override string ObjectClass => "user";

        public string EmployeeId { get => Get("employeeID") as string; set => Set("employeeID", value); }
        public string GivenName { get => Get("givenName") as string; set => Set("givenName", value); }
        public string Surname { get => Get("sn") as string; set => Set("sn", value); }
        public string EmailAddress { get => Get("mail") as string; set => Set("mail", value); }
        public string HomeDirectory { get => Get("homeDirectory") as string; set => Set("homeDirectory", value); }
        public string HomeDrive { get => Get("homeDrive") as string; set => Set("homeDrive", value); }

        private DirObject Stored => Entry == null ? null : DirectoryStore.Get(Entry.Dn);

        public bool? Enabled { get => _enabled ?? Stored?.Enabled; set => _enabled = value; }
        public bool PasswordNeverExpires { get => _passwordNeverExpires ?? Stored?.PasswordNeverExpires ?? false; set => _passwordNeverExpires = value; }
        public bool UserCannotChangePassword { get => _userCannotChangePassword ?? Stored?.UserCannotChangePassword ?? false; set => _userCannotChangePassword = value; }
        public bool AllowReversiblePasswordEncryption { get => _allowReversible ?? Stored?.AllowReversiblePasswordEncryption ?? false; set => _allowReversible = value; }

        /// <summary>On a saved account the new password takes effect at once.</summary>
        public void SetPassword(string newPassword)
        {
            if (Entry == null) { _password = newPassword; return; }
            // Any password is stored here. In AD, a password that fails the domain's password
            // policy makes SetPassword or Save throw PasswordException.
            DirectoryStore.Change(objects => DirectoryStore.Find(objects, Entry.Dn).PasswordHash = DirectoryStore.Hash(newPassword));
        }

        public void ExpirePasswordNow() => _expireNow = true;

        public override void Save()
        {
            base.Save();
            DirectoryStore.Change(objects =>
            {
                var obj = DirectoryStore.Find(objects, Entry.Dn);
                if (_password != null) obj.PasswordHash = DirectoryStore.Hash(_password);
                if (_enabled.HasValue) obj.Enabled = _enabled.Value;
                if (_passwordNeverExpires.HasValue) obj.PasswordNeverExpires = _passwordNeverExpires.Value;
                if (_userCannotChangePassword.HasValue) obj.UserCannotChangePassword = _userCannotChangePassword.Value;
                if (_allowReversible.HasValue) obj.AllowReversiblePasswordEncryption = _allowReversible.Value;
                if (_expireNow) obj.PasswordExpired = true;
            });
            _password = null;
            _enabled = _passwordNeverExpires = _userCannotChangePassword = _allowReversible = null;
            _expireNow = false;
        }

        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue) =>
            FindByIdentity(context, identityType, identityValue, c => new UserPrincipal(c));
    }

    public class GroupPrincipal : Principal
    {
        public GroupPrincipal(PrincipalContext context) : base(context) { }

        internal override string ObjectClass => "group";

        public static GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue) =>
            FindByIdentity(context, identityType, identityValue, c => new GroupPrincipal(c));
    }

    /// <summary>
    /// Query by example: the values set on the template must match (case-insensitive, * as a wildcard; a value set
    /// to null or "" matches objects without that attribute), searched in the template's context.
    /// </summary>
    public class PrincipalSearcher : IDisposable
    {
        public PrincipalSearcher() { }

        public void Dispose() { }

        public PrincipalSearcher(Principal queryFilter) => QueryFilter = queryFilter;

        public Principal QueryFilter { get; set; }

        public Principal FindOne() => FindAll().FirstOrDefault();

        public PrincipalSearchResult<Principal> FindAll()
        {
            var template = QueryFilter;
            var context = template.Context;
            context.Entry(context.Container);
            var dns = context.Find(o => o.Is(template.ObjectClass) && !o.Is("computer") && template.Staged.All(s =>
                string.IsNullOrEmpty(s.Value as string)
                    ? o.Values(s.Key).Count == 0
                    : o.Values(s.Key).Any(v => LdapFilter.Wildcard(v?.ToString() ?? string.Empty, s.Value.ToString().Split('*')))));
            return new PrincipalSearchResult<Principal>(dns.Select(dn => template is UserPrincipal
                ? (Principal)new UserPrincipal(context) { Entry = context.Entry(dn) }
                : new GroupPrincipal(context) { Entry = context.Entry(dn) }));
        }
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        private readonly List<T> _items;

        internal PrincipalSearchResult(IEnumerable<T> items) => _items = items.ToList();

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
        public void Dispose() { }
    }
}
