// Stand-in for the maker's stock and label libraries (piu_GestionStock, Edition.Planche,
// EditionsSpec.Etiquettes, Filters, RepClient's print options): the label data, the print
// options, the document and entry types, the sort attributes, the criteria filter and the
// SGTIN-96 EPC of the RFID labels.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Numerics;
using System.Xml.Linq;
using Edition.Planche;
using LienSGBDM;
using Parametre;
using piu_GestionStock.Fichier.Etiquette;
using TypeRealMvt = piu_GestionStock.Metier.Mouvement.MetierMvt.TypeRealMvt;

namespace piu_GestionStock.Metier.Mouvement
{
    public class MetierMvt
    {
        public enum TypeRealMvt
        {
            Livraison,
            EntreeLiv,
            ReceptionLiv,
            RetourLiv,
            Reception,
            Transfert
        }
    }
}

namespace piu_GestionStock.Metier.Mouvement.Barre.MetierBarre
{
    public enum TypeBarres
    {
        [Description("Réception")]
        Reception,
        [Description("Transfert")]
        Transfert,
        [Description("Retour")]
        Retour,
        [Description("Retour dépôt")]
        RetourDepot
    }
}

namespace piu_GestionStock.Fichier.Etiquette
{
    public class InfoEtiquetteEltron
    {
        public string Code_Modele, LibelleModele, LibelleCritere, Niveau2, Niveau3, Taille, Code_Barre;
        public string Marque, Couleur, CodeRef, Secteur, TypeSaison, Classification, GTIN;
        public string Ligne_Info, etiquette, RFID;
        public decimal Pv;
        public long no_dispotaille;
        public int Qte;
    }

    public static class Ean13
    {
        /// <summary>
        /// The 12 bytes of the GS1 SGTIN-96 EPC of a GTIN (EAN-13 or GTIN-14) and a serial:
        /// header 0x30, filter 1 (point-of-sale item), partition 5, that is a company prefix of
        /// 7 digits (24 bits) and an item reference of 6 digits with the indicator (20 bits),
        /// then the serial on 38 bits.
        /// </summary>
        public static byte[] GenerateEPCRFIDCode(string gtin, string serial)
        {
            string gtin14 = gtin.Trim().PadLeft(14, '0');
            long serialNumber = long.Parse(serial);
            if (gtin14.Length != 14 || serialNumber < 0 || serialNumber >= 1L << 38)
                throw new ArgumentOutOfRangeException(nameof(serial), "GTIN ou numéro de série hors des limites de l'EPC SGTIN-96");
            long companyPrefix = long.Parse(gtin14.Substring(1, 7));
            long itemReference = long.Parse(gtin14.Substring(0, 1) + gtin14.Substring(8, 5));

            BigInteger epc = new BigInteger(0x30);
            epc = (epc << 3) + 1;
            epc = (epc << 3) + 5;
            epc = (epc << 24) + companyPrefix;
            epc = (epc << 20) + itemReference;
            epc = (epc << 38) + serialNumber;
            return epc.ToByteArray(true, true);
        }
    }
}

namespace Edition.Planche
{
    public static class PlancheEtiquettes
    {
        public enum TypePlanche
        {
            Stock
        }

        /// <summary>
        /// The sort attributes ("table.column" with full table names) as an ORDER BY list.
        /// </summary>
        public static string FormatSortAttributes(IEnumerable<string> attributes)
        {
            return string.Join(", ", attributes);
        }
    }
}

namespace RepClient.Metier.Param.ZoneImpression
{
    public class OptionBons
    {
        public enum Modes
        {
            Documents,
            Articles
        }

        public Modes Mode;
        /// <summary>Article numbers (Articles) or document line numbers (Documents).</summary>
        public List<string> Ligne;
        public List<InfoEtiquetteEltron> EtiquetteDataLoaded;
        public int Qte;
        public TypeRealMvt TypeMvt;
        public string No_Etiquette;
        public string NoFiltreMarque = "";
        public string XmlFilter;
        public bool Intercalaire;
        public List<string> SortingEtiquettesStock = new List<string> { "modele.code_modele", "libtaille.ordre" };
        public List<string> IntercalaireEtiquettesStock = new List<string> { "libtaille.ordre" };
    }
}

namespace Filters
{
    /// <summary>
    /// Criteria chosen by the user, as XML: &lt;Filtre&gt;&lt;Critere Champ="marque"
    /// Valeur="..."/&gt;...&lt;/Filtre&gt;. Each field (a category) names a column of the base
    /// query; several values of one field are OR-ed, the fields AND-ed.
    /// </summary>
    public class FilterComponent
    {
        public Dictionary<string, string> Categories = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string XMLFilter;
        private string _Query;

        public void AddBuiltinCategories()
        {
            Categories["article"] = "a.no_article";
            Categories["modele"] = "m.code_modele";
            Categories["marque"] = "marque.nom";
            Categories["collection"] = "col.libelle";
            Categories["magasin"] = "mag.code_magasin";
        }

        public void FilterQuery(string query)
        {
            _Query = query;
        }

        /// <summary>
        /// The WHERE text of the criteria, "" when there is none. A field that is not a category,
        /// or whose table the base query does not join, is refused.
        /// </summary>
        public string SQLFilter
        {
            get
            {
                if (string.IsNullOrWhiteSpace(XMLFilter))
                    return "";
                List<string> conditions = new List<string>();
                foreach (IGrouping<string, XElement> critere in XElement.Parse(XMLFilter).Elements("Critere").GroupBy(c => (string)c.Attribute("Champ")))
                {
                    string column;
                    if (critere.Key == null || !Categories.TryGetValue(critere.Key, out column) || !_Query.Contains(" AS " + column.Split('.')[0] + " "))
                        throw new ArgumentException(LoadResources.LoadPack.StringFormat("Critère «{0}» inconnu", critere.Key));
                    conditions.Add(string.Format("{0} IN({1})", column, RepGestionSQL.StringSQL.GenerationIN(critere.Select(c => (string)c.Attribute("Valeur")))));
                }
                return string.Join(" AND ", conditions);
            }
        }
    }

    /// <summary>
    /// The filter of a user, with the saved filter's name ("" for none).
    /// </summary>
    public class UserFilterComponent : FilterComponent
    {
        public ListeConnexions Connexions;
        public UserParams UserParams;
        public string Name;

        public UserFilterComponent(ListeConnexions connexions, UserParams userParams, string name)
        {
            Connexions = connexions;
            UserParams = userParams;
            Name = name;
        }
    }
}

namespace EditionsSpec.Etiquettes
{
    using Filters;

    public static class ConfigurationPlanche
    {
        /// <summary>
        /// A stock label sheet can also be filtered on the document and its lines.
        /// </summary>
        public static void AlterFilter(FilterComponent filter, PlancheEtiquettes.TypePlanche type, TypeRealMvt typeMvt)
        {
            if (type == PlancheEtiquettes.TypePlanche.Stock)
            {
                filter.Categories["document"] = "e.code_ent";
                filter.Categories["ligne"] = "l.code_ligne";
            }
        }
    }
}
