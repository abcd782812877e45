using System.Text.RegularExpressions;

namespace Aoc
{
#pragma warning disable 660, 661 // == and != compare a string with a pattern, never two rx
    /// <summary>
    /// rx - Perl-style regex: s == (rx)"pat" matches and sets D1 to group 1 (Perl's $1),
    /// s + ((rx)"pat" / "rep") replaces the first match, as s/pat/rep/ does.
    /// </summary>
    public class rx
    {
        /// <summary>
        /// Group 1 of the last successful match.
        /// </summary>
        public static string D1;

        private Regex m_Regex;

        protected rx(string pattern, RegexOptions options)
        {
            m_Regex = new Regex(pattern, options);
        }

        public static explicit operator rx(string pattern)
        {
            return new rx(pattern, RegexOptions.None);
        }

        public static bool operator ==(string s, rx r)
        {
            Match match = r.m_Regex.Match(s);
            if (match.Success)
                D1 = match.Groups[1].Value;
            return match.Success;
        }

        public static bool operator !=(string s, rx r)
        {
            return !(s == r);
        }

        public static Substitution operator /(rx r, string replacement)
        {
            return new Substitution(r.m_Regex, replacement);
        }

        /// <summary>
        /// A pattern with its replacement, applied by adding it to a string.
        /// </summary>
        public class Substitution
        {
            private Regex m_Regex;
            private string m_Replacement;

            public Substitution(Regex regex, string replacement)
            {
                m_Regex = regex;
                m_Replacement = replacement;
            }

            public static string operator +(string s, Substitution sub)
            {
                return sub.m_Regex.Replace(s, sub.m_Replacement, 1);
            }
        }
    }

    /// <summary>
    /// rx_i - case-insensitive rx: (rx)(rx_i)"pat"
    /// </summary>
    public class rx_i : rx
    {
        protected rx_i(string pattern) : base(pattern, RegexOptions.IgnoreCase)
        {
        }

        public static explicit operator rx_i(string pattern)
        {
            return new rx_i(pattern);
        }
    }
}
