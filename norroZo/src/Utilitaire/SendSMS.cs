/*
 * Wraps a remote SMS campaign service behind synchronous calls for the rest of the program. The
 * constructor builds one HttpClient carrying an X-Api-Key header derived from the licence. Each
 * public method creates a generated client on that HttpClient, runs the async call through
 * _RunSync and maps service errors to French messages. Campaign results are converted into the
 * local Travail shape by ConvertJobToTravail, while text sent to the service is first
 * transliterated character by character by ConvertChar or ConvertCharFULL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.IO;
using System.Net.Http;
using System.Web;
using RepGestionBase;
using RepGestionSQL;
using RepCommon;
using norroZo.OpenAPIs;

using Newtonsoft.Json;
using Vega.PolarisMailing;

namespace norroZo.Utilitaire
{
    public class SendSMS
    {
        /// <summary>
        /// Shared by every AccountsClient and CampaignsClient this instance creates, so all
        /// requests carry the same authentication header.
        /// </summary>
        private HttpClient _HttpClient;

        public SendSMS(ContexteMetier ctx)
        {
            _HttpClient = new HttpClient();

            using (System.Security.Cryptography.SHA1 sha = System.Security.Cryptography.SHA1.Create())
            {
                // The key is the customer code, a slash, then the lowercase hexadecimal SHA-1 of a
                // fixed prefix followed by the licence passphrase: 40 hex characters once the
                // dashes from BitConverter are removed.
                string Hash = BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes("API_KEY_SALT_PLACEHOLDER" + ctx.IOLicence.Passphrase))).Replace("-", "").ToLower();
                _HttpClient.DefaultRequestHeaders.Add("X-Api-Key", ctx.IOLicence.CustomerCode + "/" + Hash);
            }
        }
        /// <summary>
        /// Blocks the caller until func completes. Running it through Task.Run keeps its
        /// continuations off the caller's synchronization context, and GetAwaiter().GetResult()
        /// rethrows the original exception instead of an AggregateException.
        /// </summary>
        private T _RunSync<T>(Func<System.Threading.Tasks.Task<T>> func)
        {
            try
            {
                return System.Threading.Tasks.Task.Run(func).GetAwaiter().GetResult();
            }
            catch (ApiException exception)
            {
                // Exceptions thrown inside this catch are not caught by the catch (Exception)
                // below, so the 503 and 400 messages reach the caller unwrapped.
                if (exception.StatusCode == 503)
                    throw new Exception("Le service SMS est actuellement en maintenance. Merci de réessayer plus tard...");
                else if (exception.StatusCode == 400)
                {
                    ValidationError erreurValidation = null;
                    // A body that cannot be parsed is ignored and falls through to the generic
                    // message below.
                    try
                    {
                        erreurValidation = Newtonsoft.Json.JsonConvert.DeserializeObject<ValidationError>(exception.Response);
                    }
                    catch { }
                    if (erreurValidation != null && erreurValidation.status == 400)
                    {
                        StringBuilder s = new StringBuilder();
                        // Each entry of errors can hold several messages; they are joined with
                        // commas, one line per entry.
                        foreach (var k in erreurValidation.errors)
                            s.AppendLine(String.Join(", ", k.Value));
                        throw new Exception(string.Format("Le service SMS a refusé l'opération : {0}", s));
                    }
                }
                // Reached for any other status, or for a 400 whose body is not a ValidationError
                // with status 400.
                throw new Exception("Une erreur s'est produit lors de l'interaction avec notre service de SMS : " + exception.Message, exception);
            }
            catch (Exception exception)
            {
                throw new Exception("Une erreur s'est produit lors de l'interaction avec notre service de SMS : " + exception.Message, exception);
            }
        }

        public int GetSoldeSMS(ContexteMetier ctx)
        {
            return _RunSync(async () =>
            {
                Account account = await new AccountsClient(_HttpClient).GetAccountAsync(ctx.IOLicence.CustomerCode).ConfigureAwait(false);
                // The figure returned is the monthly credit allowance plus the current balance,
                // converted to int.
                return Convert.ToInt32(account.MaxCreditPerMonth + account.Balance);
            });
        }

        public string GetReleveUtilisation(ContexteMetier ctx, DateTime dateRef)
        {
            return _RunSync(async () =>
            {
                AccountsClient ac = new AccountsClient(_HttpClient);
                // The month is normalised: a date on the 17th at 10:00 becomes the 1st at 00:00,
                // and the upper bound is one millisecond before the 1st of the next month, so the
                // statement covers exactly that calendar month.
                dateRef = new DateTime(dateRef.Year, dateRef.Month, 1);
                byte[] contenu = await ac.GetAccountStatementReportAsHTMLAsync(ctx.IOLicence.CustomerCode, dateRef, dateRef.AddMonths(1).AddMilliseconds(-1), ctx.ProgressTraitment.CancellationToken).ConfigureAwait(false);
                // StreamReader decodes the HTML bytes as UTF-8 unless a byte order mark says
                // otherwise.
                using (StreamReader streamReader = new StreamReader(new MemoryStream(contenu)))
                    return streamReader.ReadToEnd();
            });
        }

        public Travail SetEnvoiPublicPostage(ContexteMetier ctx, string Titre, string Corp, StringBuilder recipients, bool EnvoiAuto = false)
        {
            return _RunSync(async () =>
                {
                    CampaignsClient cc = new CampaignsClient(_HttpClient);

                    // A 200-character title keeps its first 124 characters plus "...", giving
                    // exactly 127.
                    if (Titre.Length > 127) Titre = Titre.Substring(0, 124) + "..."; // Le titre est tronqué s'il dépasse 127 caractères

                    StringBuilder sbCorp = new StringBuilder();
                    // Both the message body and the recipient list go through ConvertChar, so any
                    // '$' in either becomes "USD" and the listed accented letters lose their
                    // accents.
                    for (int i = 0; i < Corp.Length; i++)
                        sbCorp.Append(ConvertChar(Corp[i]));

                    StringBuilder sbrecipient = new StringBuilder();
                    for (int i = 0; i < recipients.Length; i++)
                        sbrecipient.Append(ConvertChar(recipients[i]));

                    // The same truncated title is used for both Name and Title; EnvoiAuto is
                    // passed as the second argument of PostCampaignAsync.
                    CampaignEditable c = await cc.PostCampaignAsync(new CampaignModification()
                    {
                        AccountCode = ctx.IOLicence.CustomerCode,
                        CampaignType = JobTypes.PremiumSMS,
                        Name = Titre,
                        Title = Titre,
                        Message = sbCorp.ToString(),
                        IsAdvertising = true,
                        Recipients = sbrecipient.ToString()
                    }, EnvoiAuto).ConfigureAwait(false);

                    return ConvertJobToTravail(c);
                });
        }

        /// <summary>
        /// Partial transliteration: letters such as é, è, ê, à, â, î, ô, ù and û fall to the
        /// default and are returned unchanged, while the listed ones map to their base letter, æ
        /// and Æ become two letters and '$' becomes three.
        /// </summary>
        private static string ConvertChar(char Char)
        {
            switch (Char)
            {
                case 'ë':
                    return "e";
                case 'á':
                case 'ã':
                case 'ä':
                case 'å':
                    return "a";
                case 'ì':
                case 'í':
                case 'ï':
                    return "i";
                case 'ò':
                case 'ó':
                case 'õ':
                case 'ö':
                    return "o";
                case 'ú':
                case 'ü':
                    return "u";
                case 'ÿ':
                    return "y";
                case 'ç':
                    return "c";
                case 'æ':
                    return "ae";

                case 'Ë':
                    return "E";
                case 'Á':
                case 'Ä':
                case 'Å':
                    return "A";
                case 'Ì':
                case 'Í':
                case 'Ï':
                    return "I";
                case 'Ò':
                case 'Ó':
                case 'Õ':
                case 'Ö':
                    return "O";
                case 'Ù':
                case 'Ü':
                    return "U";
                case 'Ý':
                    return "Y";
                case 'Ç':
                    return "C";
                case 'Æ':
                    return "AE";
                case '$':
                    return "USD";
                default: return Char.ToString();
            }
        }
        /// <summary>
        /// Full variant, used only by ConvertSansAccent: it also maps è, é, ê, à, â, î, ô, ù, û and
        /// their capitals, so one input character can still produce up to three output characters.
        /// </summary>
        private static string ConvertCharFULL(char Char)
        {
            switch (Char)
            {
                case 'è':
                case 'é':
                case 'ê':
                case 'ë':
                    return "e";
                case 'à':
                case 'á':
                case 'â':
                case 'ã':
                case 'ä':
                case 'å':
                    return "a";
                case 'ì':
                case 'í':
                case 'î':
                case 'ï':
                    return "i";
                case 'ò':
                case 'ó':
                case 'ô':
                case 'õ':
                case 'ö':
                    return "o";
                case 'ù':
                case 'ú':
                case 'û':
                case 'ü':
                    return "u";
                case 'ÿ':
                    return "y";
                case 'ç':
                    return "c";
                case 'æ':
                    return "ae";

                case 'È':
                case 'É':
                case 'Ê':
                case 'Ë':
                    return "E";
                case 'À':
                case 'Á':
                case 'Â':
                case 'Ã':
                case 'Ä':
                case 'Å':
                    return "A";
                case 'Ì':
                case 'Í':
                case 'Î':
                case 'Ï':
                    return "I";
                case 'Ò':
                case 'Ó':
                case 'Ô':
                case 'Õ':
                case 'Ö':
                    return "O";
                case 'Ù':
                case 'Ú':
                case 'Û':
                case 'Ü':
                    return "U";
                case 'Ý':
                    return "Y";
                case 'Ç':
                    return "C";
                case 'Æ':
                    return "AE";
                case '$':
                    return "USD";
                default: return Char.ToString();
            }
        }
        private string ConvertSansAccent(string chaine)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < chaine.Length; i++)
                sb.Append(ConvertCharFULL(chaine[i]));
            return sb.ToString();
        }

        /// <summary>
        /// Receives the CampaignEditable results of the post, put, delete and get calls as well as
        /// list entries. cpt_total_envoi subtracts the blocked, invalid and failed counts from the
        /// receivers: 100 receivers with 5 blocked, 3 invalid and 2 failed give 90. Nb_Membre is
        /// not filled.
        /// </summary>
        private Travail ConvertJobToTravail(Campaign campaignJob)
        {
            return new Travail()
            {
                id_travail = campaignJob.Id,
                message = new Message() { id = campaignJob.Id, titre = campaignJob.Name, sujet = campaignJob.Title, corps = campaignJob.Message, publicite = campaignJob.IsAdvertising },
                date = campaignJob.DateCreation.DateTime,
                statut = campaignJob.Status,
                credit_sms_prevu = campaignJob.CreditsPlanned + campaignJob.CreditsBooked,
                credit_sms_reel = campaignJob.CreditsUsed,
                cpt_total_envoi = campaignJob.ReceiversCount - campaignJob.StatusFilteredBlocked - campaignJob.StatusFilteredInvalid - campaignJob.StatusFailed,
                cpt_total_bloque = campaignJob.StatusFilteredBlocked,
                cpt_total_erreur = campaignJob.StatusFailed,
                cpt_total_invalide = campaignJob.StatusFilteredInvalid
            };
        }

        /// <summary>
        /// Sends PutCampaignAsync for id_travail with true as second argument and returns the
        /// campaign's new state; ctx is not used.
        /// </summary>
        public Travail SetPlanifierEnvoi(ContexteMetier ctx, long id_travail)
        {
            return _RunSync(async () =>
                {
                    CampaignEditable c = await new CampaignsClient(_HttpClient).PutCampaignAsync(id_travail, true).ConfigureAwait(false);
                    return ConvertJobToTravail(c);
                });
        }

        /// <summary>
        /// Deletes campaign id_travail and returns the state the service sends back; ctx is not
        /// used.
        /// </summary>
        public Travail SetAnnulerEnvoi(ContexteMetier ctx, long id_travail)
        {
            return _RunSync(async () =>
                {
                    CampaignEditable c = await new CampaignsClient(_HttpClient).DeleteCampaignAsync(id_travail).ConfigureAwait(false);
                    return ConvertJobToTravail(c);
                });
        }

        /// <summary>
        /// Reads campaign id_travail with false as second argument of GetCampaignAsync; ctx is not
        /// used.
        /// </summary>
        public Travail SetObtenirTravail(ContexteMetier ctx, long id_travail)
        {
            return _RunSync(async () =>
                {
                    CampaignEditable c = await new CampaignsClient(_HttpClient).GetCampaignAsync(id_travail, false).ConfigureAwait(false);
                    return ConvertJobToTravail(c);
                });
        }

        public List<Travail> GetObtenirHistorique(ContexteMetier ctx, DateTime datedebut, DateTime datefin)
        {
            return _RunSync(async () =>
                {
                    CampaignsClient cc = new CampaignsClient(_HttpClient);
                    // The range is half-open on whole days: datedebut 14:00 on the 10th and
                    // datefin 09:00 on the 12th select creations from the 10th at 00:00 up to, but
                    // excluding, the 13th at 00:00.
                    datedebut = datedebut.Date;
                    datefin = datefin.Date.AddDays(1); // On prend aussi la dernière journée
                    // datefin is not sent to the service; it is applied locally in the loop below.
                    DataSetOfCampaign dataSet = await cc.GetCampaignsAsync(ctx.IOLicence.CustomerCode, null, null, true, null, datedebut, 10000).ConfigureAwait(false);
                    List<Travail> travaux = new List<Travail>();
                    foreach (var campagne in dataSet.Data)
                        if (campagne.DateCreation.DateTime >= datedebut && campagne.DateCreation.DateTime < datefin)
                            travaux.Add(ConvertJobToTravail(campagne));
                    return travaux;
                });
        }

        /// <summary>
        /// Parses the service's error CSV into AdresseInvalides, which is appended to and never
        /// cleared; the return value is always 0.
        /// </summary>
        public int GetAdressesInvalidesSMS(ContexteMetier ContexteMetier, long id_travail, List<AdresseInvalide> AdresseInvalides)
        {
            return _RunSync(async () =>
            {
                string campaignError = await new CampaignsClient(_HttpClient).GetCampaignErrorCsvAsync(id_travail).ConfigureAwait(false);

                // An empty reply, or one without any ';', adds nothing.
                if (campaignError.Length != 0 && campaignError.Contains(";"))
                {
                    using (StringReader sourceSR = new StringReader(campaignError))
                    {
                        string LigneData;
                        while ((LigneData = sourceSR.ReadLine()) != null)
                        {
                            string[] infos = LigneData.Split(';');
                            // Lines with fewer than three fields are skipped; field 0 is the
                            // number, field 1 the status code and field 2 goes to PTT.
                            if (infos.Length >= 3)
                            {
                                AdresseInvalide adresse = new AdresseInvalide();
                                adresse.Tel = infos[0];
                                adresse.PTT = infos[2];
                                int erreur = -1;
                                try
                                {
                                    // A non-numeric code throws FormatException, which is
                                    // swallowed and leaves -1, so that line maps to Inconnue.
                                    erreur = Convert.ToInt32(infos[1]);
                                }
                                catch { }
                                // Service codes are translated explicitly because they differ from
                                // the enum values: code 1 becomes EchecPermanent (2), 2 becomes
                                // Bloquer (0), and both 3 and 4 become EchecTemporaire (16).
                                switch (erreur)
                                {
                                    case 1: adresse.CodeDeRetour = CodeDeRetour.EchecPermanent; break;
                                    case 2: adresse.CodeDeRetour = CodeDeRetour.Bloquer; break;
                                    case 3:
                                    case 4: adresse.CodeDeRetour = CodeDeRetour.EchecTemporaire; break;
                                    default: adresse.CodeDeRetour = CodeDeRetour.Inconnue; break;
                                }
                                AdresseInvalides.Add(adresse);
                            }
                        }
                    }
                }
                return 0;
            });
        }

        public void SetExpediteur(ContexteMetier ctx, string Expediteur)
        {
            _RunSync(async () => 
                {
                    AccountsClient ac = new AccountsClient(_HttpClient);
                    // The sender name is passed through ConvertSansAccent, which applies the full
                    // accent map.
                    AccountModification am = new AccountModification() { SenderNameForSMS = ConvertSansAccent(Expediteur)};
                    await ac.PutAccountAsync(ctx.IOLicence.CustomerCode, am).ConfigureAwait(false);
                    // The constant true only gives _RunSync a result type.
                    return true;
                });
        }

        /// <summary>
        /// One line of the error CSV; CodeDeRetour is derived from the service code, not copied.
        /// </summary>
        public class AdresseInvalide
        {
            public string Tel;
            public string PTT;
            public CodeDeRetour CodeDeRetour;
        }

        public class Message : TemplateObjet.SerializableJSON<Message>
        {
            public long id;                     // Identifiant du message
            public string titre;                // Titre du message
            public string sujet;                // Sujet du message
            public string corps;                // Corps du message
            public bool publicite;              // True ou False
        }

        public class Travail : TemplateObjet.SerializableJSON<Travail>
        {
            public long id_travail;                     // Identifiant du travail
            public Message message;                     // Message
            /// <summary>
            /// NonSerialized excludes Nb_Membre from serialization, and ConvertJobToTravail does
            /// not set it.
            /// </summary>
            [NonSerialized]
            public int Nb_Membre;                       // Nb de destinataire
            public DateTime date;                       // Date de MAJ
            public Vega.PolarisMailing.CampaignStates statut;   // statuts du travail
            public decimal credit_sms_prevu;            // Crédits SMS prévus pour la campagne
            public decimal credit_sms_reel;             // Crédits SMS réellement utilisés par l'envoi de l'ensemble des SMS
            public int cpt_total_envoi;                 // Nombre de SMS ayant étés envoyés sans erreur
            public int cpt_total_bloque;                // Nombre de SMS bloqués par le client
            public int cpt_total_erreur;                // Nombre de SMS ne pouvant être distribués pour des raisons techniques
            public int cpt_total_invalide;              // Nombre de SMS ayant générés un échec permanent (mauvais numéro par exemple)
        }

        /// <summary>
        /// The numeric values do not follow the service's CSV codes, and GetAdressesInvalidesSMS
        /// maps between them, so casting a service code to this enum would give a different
        /// meaning.
        /// </summary>
        public enum CodeDeRetour
        {
            [System.ComponentModel.Description("Erreur de inconnue")]
            Inconnue = -1,

            [System.ComponentModel.Description("Le client ne souhaite plus recevoir de SMS")]
            Bloquer = 0,

            /// <summary>
            /// Code d'échec permanent.
            /// </summary>
            [System.ComponentModel.Description("Le numéro de téléphone est invalide ou inconnu")]
            EchecPermanent = 2,

            /// <summary>
            /// Code d'échec temporaire.
            /// </summary>
            [System.ComponentModel.Description("Le SMS n'a pu être distribué pour des raisons techniques")]
            EchecTemporaire = 16
        }
    }
}
