// Stand-in for the maker's common libraries (RepCommon, LoadResources, TemplateObjet,
// Parametre): text formatting, the French resources (French is the source language, so there
// is no translation table), the program's exceptions, the user's parameters and the code-type
// condition for article barcodes.
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Parametre;

namespace LoadResources
{
    public static class LoadPack
    {
        public static CultureInfo CurrentCulture = Francais();

        /// <summary>
        /// fr-FR as the program knows it: two decimals for numbers, where ICU's data has three.
        /// </summary>
        private static CultureInfo Francais()
        {
            CultureInfo culture = new CultureInfo("fr-FR");
            culture.NumberFormat.NumberDecimalDigits = 2;
            return CultureInfo.ReadOnly(culture);
        }

        public static string Translate(string text, params object[] args)
        {
            return args.Length == 0 ? text : StringFormat(text, args);
        }

        public static string StringFormat(string format, params object[] args)
        {
            return string.Format(CurrentCulture, format, args);
        }
    }

    /// <summary>
    /// An error whose message is shown to the user as it is.
    /// </summary>
    public class LException : Exception
    {
        public LException(string format, params object[] args) : base(LoadPack.Translate(format, args))
        {
        }
    }
}

namespace RepCommon
{
    /// <summary>
    /// A numbered error of the program. Without a message, the message is the number alone.
    /// </summary>
    public class UEG_Exception : Exception
    {
        public int Code;

        public UEG_Exception(int code) : this(code, string.Format("Erreur n°{0}", code))
        {
        }

        public UEG_Exception(int code, string message) : base(message)
        {
            Code = code;
        }
    }

    public static class FormatString
    {
        /// <summary>
        /// Label style: first letter upper case, the rest lower case.
        /// </summary>
        public static string Style(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            return char.ToUpper(text[0], LoadResources.LoadPack.CurrentCulture) + text.Substring(1).ToLower(LoadResources.LoadPack.CurrentCulture);
        }

        public static string PadLeft(string text, int width)
        {
            return (text ?? "").PadLeft(width);
        }

        /// <summary>
        /// The non-empty values, joined by a space.
        /// </summary>
        public static string SansChaineVide(params string[] values)
        {
            return string.Join(" ", values.Where(v => !string.IsNullOrEmpty(v)));
        }
    }
}

namespace RepCommon.Constantes
{
    public static class ConditionCode
    {
        /// <summary>
        /// The condition that keeps the code types used as article barcodes: 0 (internal code)
        /// and 1 (EAN-13).
        /// </summary>
        public static string RetourWhereArticle(string alias)
        {
            return alias + ".type IN (0, 1)";
        }
    }
}

namespace Parametre
{
    public class LocalComportement
    {
        public int TailleDecimal = 2;
    }

    public class UserParams
    {
        public LocalComportement LocalComportement = new LocalComportement();
        /// <summary>
        /// The ten letters that stand for the digits 0 to 9 in a coded purchase price.
        /// </summary>
        public string CodagePrixAchat = "ABCDEFGHIJ";
    }

    public static class CurrentUser
    {
        public static UserParams Params = new UserParams();
    }
}

namespace TemplateObjet
{
    public abstract class SerializableJSON<T>
    {
    }

    public static class ProcedureFormatage
    {
        /// <summary>
        /// A store as one line: code, name and town, and its banner in brackets.
        /// </summary>
        public static string PMagasin(UserParams userParams, object format, object no, object code, object nom, object ville, object banniere)
        {
            string texte = RepCommon.FormatString.SansChaineVide(Convert.ToString(code), Convert.ToString(nom), Convert.ToString(ville));
            string enseigne = Convert.ToString(banniere);
            return enseigne == "" ? texte : texte + " (" + enseigne + ")";
        }

        /// <summary>
        /// The purchase price with each digit replaced by its letter from the user's code.
        /// </summary>
        public static string PrixAchatCode(UserParams userParams, object format, string prix)
        {
            return new string(prix.Select(c => char.IsDigit(c) ? userParams.CodagePrixAchat[c - '0'] : c).ToArray());
        }
    }
}

namespace TemplateObjet.API
{
    public static class EnumDescription
    {
        /// <summary>
        /// The value's Description attribute, or its name when it has none.
        /// </summary>
        public static string ReturnDescription(Enum value)
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            DescriptionAttribute description = field == null ? null : field.GetCustomAttribute<DescriptionAttribute>();
            return description == null ? value.ToString() : description.Description;
        }
    }
}
