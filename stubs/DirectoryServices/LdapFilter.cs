// Part of the Active Directory stand-in: LDAP search filters (RFC 4515) as DirectorySearcher takes them:
// &, |, !, equality, presence and * wildcards, with \XX escapes; values match case-insensitively.
using System.Globalization;
using System.Text;

namespace System.DirectoryServices
{
    internal static class LdapFilter
    {
        public static Func<DirObject, bool> Parse(string filter)
        {
            int i = 0;
            var match = ParseFilter(filter.Trim(), ref i);
            if (i != filter.Trim().Length) throw new ArgumentException("The (" + filter + ") search filter is invalid.");
            return match;
        }

        private static Func<DirObject, bool> ParseFilter(string f, ref int i)
        {
            Expect(f, ref i, '(');
            Func<DirObject, bool> match;
            if (f[i] is '&' or '|')
            {
                var all = f[i++] == '&';
                var parts = new List<Func<DirObject, bool>>();
                while (i < f.Length && f[i] == '(') parts.Add(ParseFilter(f, ref i));
                if (parts.Count == 0) throw new ArgumentException("The (" + f + ") search filter is invalid.");
                match = all ? o => parts.All(p => p(o)) : o => parts.Any(p => p(o));
            }
            else if (f[i] == '!')
            {
                i++;
                var inner = ParseFilter(f, ref i);
                match = o => !inner(o);
            }
            else
            {
                int end = f.IndexOf(')', i);
                // A comparison such as (uSNChanged>=5) splits at its '=' into the attribute
                // "uSNChanged>" and so matches nothing in this stub, whereas Active Directory
                // evaluates >= and <= filters; approximate (~=) and extensible (attr:rule:=value)
                // matches fall through the same way instead of being applied.
                int eq = f.IndexOf('=', i);
                if (end < 0 || eq < 0 || eq > end) throw new ArgumentException("The (" + f + ") search filter is invalid.");
                match = Item(f.Substring(i, eq - i), f.Substring(eq + 1, end - eq - 1));
                i = end;
            }
            Expect(f, ref i, ')');
            return match;
        }

        private static void Expect(string f, ref int i, char c)
        {
            if (i >= f.Length || f[i] != c) throw new ArgumentException("The (" + f + ") search filter is invalid.");
            i++;
        }

        /// <summary>attr=value, where unescaped * are wildcards and \XX is the character with that hex code.</summary>
        private static Func<DirObject, bool> Item(string attribute, string value)
        {
            var pieces = value.Split('*').Select(Unescape).ToList();
            return o => o.Values(attribute).Any(v => Wildcard(v?.ToString() ?? string.Empty, pieces));
        }

        /// <summary>True when text starts with the first piece, ends with the last and holds the rest in order.</summary>
        internal static bool Wildcard(string text, IList<string> pieces)
        {
            var cmp = StringComparison.OrdinalIgnoreCase;
            if (pieces.Count == 1) return string.Equals(text, pieces[0], cmp);
            if (!text.StartsWith(pieces[0], cmp)) return false;
            int pos = pieces[0].Length;
            for (int p = 1; p < pieces.Count - 1; p++)
            {
                int at = text.IndexOf(pieces[p], pos, cmp);
                if (at < 0) return false;
                pos = at + pieces[p].Length;
            }
            return text.Length - pos >= pieces[^1].Length && text.EndsWith(pieces[^1], cmp);
        }

        private static string Unescape(string value)
        {
            var bytes = new List<byte>();
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == '\\' && i + 2 < value.Length && byte.TryParse(value.AsSpan(i + 1, 2), NumberStyles.HexNumber, null, out byte b))
                {
                    bytes.Add(b);
                    i += 2;
                }
                else
                {
                    bytes.AddRange(Encoding.UTF8.GetBytes(value[i].ToString()));
                }
            }
            return Encoding.UTF8.GetString(bytes.ToArray());
        }
    }
}
