// Stand-in for the maker's Port library: the writer the label and ticket printers derive
// from, and the barcode-entry ticket's options. The printer is a device that is not here: its
// port is a file path that the host sets (NomPort), and the bytes sent to the printer, in its
// character set (code page 858, where the euro sign is 0xD5), are appended to that file.
using System;
using System.IO;
using System.Text;
using Parametre;
using piu_GestionStock.Metier.Mouvement.Code;
using RepGestionBase;
using RepGestionSQL;

namespace Port
{
    public interface IEditPort
    {
        void Print(ContexteMetier ContexteMetier, params object[] donnees);
    }

    /// <summary>
    /// The port itself. It holds SautLigne() while CodePos holds the code of the same name.
    /// </summary>
    public abstract class PortImprimante
    {
        private static readonly Encoding _Encoding = CodePagesEncodingProvider.Instance.GetEncoding(858);

        /// <summary>The file the printer's bytes are written to.</summary>
        public string NomPort;
        public Stream Port;
        public bool AttentAfficheur = true;

        public bool IsPort()
        {
            return !string.IsNullOrEmpty(NomPort) && Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(NomPort)));
        }

        public void Open()
        {
            Port = new FileStream(NomPort, FileMode.Append, FileAccess.Write);
        }

        public void Close()
        {
            if (Port != null)
                Port.Dispose();
            Port = null;
        }

        public void Write(string text)
        {
            byte[] bytes = _Encoding.GetBytes(text);
            Port.Write(bytes, 0, bytes.Length);
        }

        public void Write(byte value)
        {
            Port.WriteByte(value);
        }

        public void WriteLn(string text)
        {
            Write(text + "\n");
        }

        public void Command(byte[] code)
        {
            Port.Write(code, 0, code.Length);
        }

        public void SautLigne()
        {
            Command(CodePos.SautLigne);
        }
    }

    public class CodePos : PortImprimante
    {
        /// <summary>ESC ! 8: font A, bold.</summary>
        public static readonly byte[] FontAGras = { 0x1B, 0x21, 0x08 };
        /// <summary>ESC ! 1: font B, normal.</summary>
        public static readonly byte[] FontBNormal = { 0x1B, 0x21, 0x01 };
        /// <summary>LF: prints the line and feeds one.</summary>
        public static new readonly byte[] SautLigne = { 0x0A };

        public SQLReaderResult Execute_Select(ContexteMetier ctx, string label, string sql)
        {
            using (ctx.Doing(label))
                return SQLReaderResult.Select(sql);
        }
    }
}

namespace Port.Params
{
    public class OptionsEditionSaisieBarre
    {
        public ModesTriAffichageCritere TriCriteres;
        public ModesAffichageCritere AffichageCriteres;
        public bool AfficherCodeModele = true;
        public bool AfficherLibelleModele = true;
    }

    public class OptionSaisieBarre
    {
        public string No_Entete;
        public OptionsEditionSaisieBarre OptionsEdition = new OptionsEditionSaisieBarre();
        public UserParams UserParams = CurrentUser.Params;
    }
}

namespace piu_GestionStock.Metier.Mouvement.Code
{
    public enum ModesTriAffichageCritere
    {
        Code,
        Marque,
        SousFamille
    }

    public enum ModesAffichageCritere
    {
        LibelleModele,
        LibelleModele_CritereArticle,
        CritereModele_CritereArticle,
        CritereModele,
        CritereArticle
    }
}
