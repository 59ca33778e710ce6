// The host's part for norroZo: settings, context with its licence object, arguments
// (key=value), then the library's entry points. The SMS service address is norroZo's
// setting UrlServiceSMS (the stand-in on loopback by default).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using LoadResources;
using Newtonsoft.Json;
using norroZo.Right;
using norroZo.Utilitaire;
using RepGestionBase;

static class Program
{
    /// <summary>
    /// Exit codes follow the same pattern: 0 on success, 1 for any exception (message on stderr), 2
    /// for an unknown command after the usage line.
    /// </summary>
    static int Main(string[] args)
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = LoadPack.CurrentCulture;
        Dictionary<string, string> a = args.Skip(1).Select(s => s.Split('=', 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "");
        Func<string, string, string> arg = (key, defaut) => a.TryGetValue(key, out string v) ? v : defaut;
        // id is parsed only by the commands that call it, so the others never fail on a bad or
        // missing id. The default is 0.
        Func<long> id = () => long.Parse(arg("id", "0"));

        ContexteMetier ctx = new ContexteMetier();
        // The licence identity is set before any call; without arguments it is customer "C0001"
        // with an empty passphrase.
        ctx.IOLicence.CustomerCode = arg("client", "C0001");
        ctx.IOLicence.Passphrase = arg("passphrase", "");
        try
        {
            // This command returns before a SendSMS is built. With no command at all, the switch
            // reaches its usage branch.
            if (args.FirstOrDefault() == "droits")
            {
                // Each profile is read twice: the second time comes from the cache.
                foreach (string profil in arg("profils", "").Split(','))
                {
                    // For profils "" the split yields one empty entry, so a single lookup is made
                    // with the empty name.
                    long no;
                    // A numeric profile such as "12" goes through the long? overload, anything
                    // else through the string overload. The second lookup on the next line always
                    // uses the string overload, so "12" is read once as the number 12 and once as
                    // the text "12".
                    string droits = (long.TryParse(profil, out no) ? MetierParametreRight.GetCacheRights(ctx, (long?)no) : MetierParametreRight.GetCacheRights(ctx, profil)).ToString();
                    Console.WriteLine("Profil «{0}» : droits «{1}», puis «{2}»", profil, droits, MetierParametreRight.GetCacheRights(ctx, profil));
                }
                return 0;
            }
            SendSMS sms = new SendSMS(ctx);
            object resultat;
            switch (args.FirstOrDefault())
            {
                case "solde": resultat = sms.GetSoldeSMS(ctx); break;
                // The month is parsed with the invariant culture; without it, today's date in
                // yyyy-MM-dd form is used.
                case "releve": resultat = sms.GetReleveUtilisation(ctx, DateTime.Parse(arg("mois", DateTime.Today.ToString("yyyy-MM-dd")), CultureInfo.InvariantCulture)); break;
                case "creer":
                    // Numbers separated by commas become one per line, so "N1,N2" becomes
                    // "N1\nN2". A bare "auto" is enough to pass true.
                    resultat = sms.SetEnvoiPublicPostage(ctx, arg("titre", ""), arg("message", ""), new StringBuilder(arg("numeros", "").Replace(',', '\n')), a.ContainsKey("auto"));
                    break;
                case "envoyer": resultat = sms.SetPlanifierEnvoi(ctx, id()); break;
                case "annuler": resultat = sms.SetAnnulerEnvoi(ctx, id()); break;
                case "lire": resultat = sms.SetObtenirTravail(ctx, id()); break;
                case "historique":
                    // Both bounds are required: a missing du or au parses "" and throws a
                    // FormatException, which ends with exit code 1.
                    resultat = sms.GetObtenirHistorique(ctx, DateTime.Parse(arg("du", ""), CultureInfo.InvariantCulture), DateTime.Parse(arg("au", ""), CultureInfo.InvariantCulture));
                    break;
                case "invalides":
                    // The method fills the list it is given rather than returning one.
                    List<SendSMS.AdresseInvalide> invalides = new List<SendSMS.AdresseInvalide>();
                    sms.GetAdressesInvalidesSMS(ctx, id(), invalides);
                    resultat = invalides;
                    break;
                case "expediteur": sms.SetExpediteur(ctx, arg("nom", "")); resultat = "Expéditeur enregistré"; break;
                default:
                    Console.Error.WriteLine("usage: droits profils=N,M | solde | releve mois=AAAA-MM-JJ | creer titre=T message=M numeros=N1,N2 [auto] | envoyer|annuler|lire|invalides id=N | historique du=AAAA-MM-JJ au=AAAA-MM-JJ | expediteur nom=X  [client=CODE passphrase=P]");
                    return 2;
            }
            // A string result is printed as it is; any other result is printed as indented JSON
            // with enum values written as names.
            Console.WriteLine(resultat as string ?? JsonConvert.SerializeObject(resultat, Formatting.Indented, new Newtonsoft.Json.Converters.StringEnumConverter()));
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("Erreur : " + e.Message);
            return 1;
        }
        return 0;
    }
}
