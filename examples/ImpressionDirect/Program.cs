// The host's part for ImpressionDirect: settings, context and options from the arguments
// (key=value), then the library's entry points. The printer's bytes go to the file port=.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ImpressionDirect;
using ImpressionDirect.Eltron;
using ImpressionDirect.SaisieBar;
using LoadResources;
using piu_GestionStock.Metier.Mouvement.Code;
using Port.Params;
using RepClient.Metier.Param.ZoneImpression;
using RepGestionBase;
using TypeRealMvt = piu_GestionStock.Metier.Mouvement.MetierMvt.TypeRealMvt;

static class Program
{
    /// <summary>
    /// Returns 0 after printing, 1 when any step inside the try throws (only the message goes to
    /// stderr), and 2 for an unknown or missing command, after writing the usage line.
    /// </summary>
    static int Main(string[] args)
    {
        // The culture is set before any parsing, so int.Parse and the library's formatting use it,
        // and the default thread culture covers threads started later.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = LoadPack.CurrentCulture;
        // Everything after the command becomes the dictionary. Split('=', 2) keeps later '='
        // inside the value, so "filtre=<a b='1'/>" gives key "filtre" and value "<a b='1'/>", and
        // a bare word like "intercalaire" maps to "". A key given twice makes ToDictionary throw.
        Dictionary<string, string> a = args.Skip(1).Select(s => s.Split('=', 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "");
        // A key that is absent gives the default, and a key present without a value gives "", not
        // the default.
        Func<string, string, string> arg = (key, defaut) => a.TryGetValue(key, out string v) ? v : defaut;
        // An absent key gives null rather than an empty list, which lets the ?? on Ligne fall back
        // from articles to lignes.
        Func<string, List<string>> list = key => a.ContainsKey(key) ? a[key].Split(',').ToList() : null;

        ContexteMetier ctx = new ContexteMetier() { NUR = int.Parse(arg("nur", "1")) };
        // These options are static on ParamIDirect, so they are set before any printer is built. A
        // bare "gencod" turns EltronBonActif on with an empty prefix.
        ParamIDirect.OptionIDirect.EltronDelay = int.Parse(arg("delai", "500"));
        ParamIDirect.OptionIDirect.EltronBonActif = a.ContainsKey("gencod");
        ParamIDirect.OptionIDirect.EltronBonGencod = arg("gencod", "");
        try
        {
            switch (args.FirstOrDefault())
            {
                case "etiquettes":
                    // Giving articles selects Articles mode with a default quantity of 1,
                    // otherwise Documents mode with 0. Enum.Parse is case-sensitive, so an unknown
                    // typemvt throws and ends with exit code 1.
                    OptionBons options = new OptionBons()
                    {
                        Mode = a.ContainsKey("articles") ? OptionBons.Modes.Articles : OptionBons.Modes.Documents,
                        Ligne = list("articles") ?? list("lignes"),
                        Qte = int.Parse(arg("qte", a.ContainsKey("articles") ? "1" : "0")),
                        TypeMvt = Enum.Parse<TypeRealMvt>(arg("typemvt", "Livraison")),
                        No_Etiquette = arg("etiquette", null),
                        NoFiltreMarque = arg("marque", ""),
                        XmlFilter = arg("filtre", null),
                        Intercalaire = a.ContainsKey("intercalaire"),
                    };
                    // Data is loaded beforehand only when an XML filter is given, reporting
                    // progress through the context.
                    if (options.XmlFilter != null)
                        options.EtiquetteDataLoaded = EltronBon.LoadData(ctx.ProgressTraitment, options);
                    new EltronBon() { NomPort = arg("port", null) }.Print(ctx, options);
                    break;
                case "saisie":
                    OptionSaisieBarre saisie = new OptionSaisieBarre() { No_Entete = arg("entete", null) };
                    saisie.OptionsEdition.TriCriteres = Enum.Parse<ModesTriAffichageCritere>(arg("tri", "Code"));
                    saisie.OptionsEdition.AffichageCriteres = Enum.Parse<ModesAffichageCritere>(arg("affichage", "LibelleModele_CritereArticle"));
                    // The receipt printer's port is the host's: it opens it around the ticket.
                    EditSaisieBarreWeb ticket = new EditSaisieBarreWeb() { NomPort = arg("port", null) };
                    // A missing or unusable port stops the run here, before anything is opened.
                    if (!ticket.IsPort())
                        throw new Exception("le port de l'imprimante n'est pas disponible");
                    // Close sits in finally, so the port is released even when Print throws.
                    ticket.Open();
                    try
                    {
                        ticket.Print(ctx, saisie);
                    }
                    finally
                    {
                        ticket.Close();
                    }
                    break;
                default:
                    Console.Error.WriteLine("usage: etiquettes|saisie port=FICHIER [articles=A,B | typemvt=T etiquette=N lignes=L,M | typemvt=T filtre=XML] [qte=N] [marque=N] [intercalaire] [gencod=PREFIXE] [nur=N] [delai=MS] [entete=N tri=T affichage=A]");
                    return 2;
            }
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("Erreur : " + e.Message);
            return 1;
        }
        // Reached only through a break, so only after a print that did not throw.
        Console.WriteLine("Impression envoyée sur " + arg("port", null));
        return 0;
    }
}
