// Stand-in for the maker's licence library (IOLicence) and its rights (RepMetier). No licence
// can be checked here: the licence stand-in always refuses, so it grants no master rights,
// whatever the host gives it. CustomerCode and Passphrase are what the host gives it.
using System.Collections.Generic;
using System.Linq;
using RepMetier;

namespace IOLicence
{
    public class Licence
    {
        public string CustomerCode;
        public string Passphrase;
    }

    /// <summary>The kind of program a profile uses (profil.type_prog).</summary>
    public enum TokenKind
    {
        Undefined
    }

    public static class OriginalToken
    {
        /// <summary>
        /// The rights the licence allows for a kind of program: none, as no licence is checked.
        /// </summary>
        public static Rights GetMasterRights(Licence licence, TokenKind kind)
        {
            return new Rights(false);
        }
    }
}

namespace RepMetier
{
    /// <summary>
    /// A set of rights, one flag a right number. Rights past the listed ones take the default.
    /// </summary>
    public class Rights
    {
        private List<bool> _Flags = new List<bool>();
        private bool _Default;

        public Rights(bool all)
        {
            _Default = all;
        }

        public bool this[int right]
        {
            get { return right < _Flags.Count ? _Flags[right] : _Default; }
        }

        /// <summary>
        /// "*" gives every right; otherwise one character a right, '1' granted.
        /// </summary>
        public static Rights FromString(string text, bool defaut)
        {
            if (text.Trim() == "*")
                return new Rights(true);
            Rights rights = new Rights(defaut);
            rights._Flags.AddRange(text.Trim().Select(c => c == '1'));
            return rights;
        }

        public void LogicalOr(Rights other)
        {
            _Combine(other, (a, b) => a || b);
        }

        public void LogicalAnd(Rights other)
        {
            _Combine(other, (a, b) => a && b);
        }

        private void _Combine(Rights other, System.Func<bool, bool, bool> op)
        {
            int count = System.Math.Max(_Flags.Count, other._Flags.Count);
            List<bool> flags = Enumerable.Range(0, count).Select(i => op(this[i], other[i])).ToList();
            _Default = op(_Default, other._Default);
            _Flags = flags;
        }

        public override string ToString()
        {
            return string.Concat(_Flags.Select(f => f ? '1' : '0')) + (_Default ? "*" : "");
        }
    }
}
