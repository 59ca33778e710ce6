/*
 * Starts an in-process SMS web app once for the test class and points the library's service URL
 * setting at its loopback address. Each test instance builds a fresh context with a random
 * customer code, so campaigns and credit balances never mix between tests. Create wraps
 * SetEnvoiPublicPostage with a 130-character title and default body and numbers. The tests cover
 * campaign creation, credit spending, cancel and read, history and monthly statement, sender name
 * saving, and how service errors are turned into messages.
 */
extern alias service;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using norroZo.OpenAPIs;
using norroZo.Utilitaire;
using RepGestionBase;
using Vega.PolarisMailing;
using Xunit;

namespace Tests
{
    /// <summary>The SMS service stand-in on a free loopback port, where norroZo's setting points.</summary>
    public sealed class ServiceSms : IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system choose a free port, and the real address is known only
        /// once the app has started.
        /// </summary>
        private WebApplication _App = service::SmsService.SmsServer.Create(new[] { "--urls", "http://127.0.0.1:0" });

        public ServiceSms()
        {
            _App.Start();
            // Must follow Start, because the server fills its address list only after binding.
            norroZo.Properties.Settings.Default["UrlServiceSMS"] = _App.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
        }

        public void Dispose()
        {
            // Dispose is synchronous, so it blocks until the server has stopped.
            _App.StopAsync().Wait();
        }
    }

    public class SendSMSTests : IClassFixture<ServiceSms>
    {
        // Each test has its own account.
        private ContexteMetier _Ctx = Base.Contexte();
        private SendSMS _Sms;

        public SendSMSTests(ServiceSms service)
        {
            // xUnit builds a new class instance for each test, so every test gets its own
            // GUID-based customer code.
            _Ctx.IOLicence.CustomerCode = Guid.NewGuid().ToString("N");
            _Ctx.IOLicence.Passphrase = "secret";
            _Sms = new SendSMS(_Ctx);
        }

        private SendSMS.Travail Create(bool envoiAuto, string corps = "Soldes ce samedi", string numeros = "0612345678\n0698765432")
        {
            // The 130-character title checks the cut to 124 characters plus "...".
            return _Sms.SetEnvoiPublicPostage(_Ctx, new string('T', 130), corps, new StringBuilder(numeros), envoiAuto);
        }

        [Fact]
        public void Campaign_IsCreatedWithItsTitleCutBodyConvertedAndMalformedNumbersApart()
        {
            // "ë" loses its accent while "à" is kept, and "$" becomes "USD". The spaced number
            // counts as valid and "12-AB" as invalid, giving 2 sent, 1 invalid and 2 credits
            // planned.
            SendSMS.Travail travail = Create(false, "Noël à 5$", "0612345678\n06 12 34 56 79\n12-AB");

            Assert.Equal(new string('T', 124) + "...", travail.message.titre);
            Assert.Equal("Noel à 5USD", travail.message.corps);
            Assert.Equal(CampaignStates.Draft, travail.statut);
            Assert.Equal(new[] { 2, 1 }, new[] { travail.cpt_total_envoi, travail.cpt_total_invalide });
            Assert.Equal(2, travail.credit_sms_prevu);

            List<SendSMS.AdresseInvalide> invalides = new List<SendSMS.AdresseInvalide>();
            Assert.Equal(0, _Sms.GetAdressesInvalidesSMS(_Ctx, travail.id_travail, invalides));
            Assert.Equal("12-AB", invalides.Single().Tel);
            Assert.Equal(SendSMS.CodeDeRetour.EchecPermanent, invalides.Single().CodeDeRetour);
        }

        [Fact]
        public void Sending_SpendsTheCreditsOfTheBalance_AtOnceWithEnvoiAuto()
        {
            int solde = _Sms.GetSoldeSMS(_Ctx);
            SendSMS.Travail brouillon = Create(false);
            // A draft campaign leaves the balance unchanged.
            Assert.Equal(solde, _Sms.GetSoldeSMS(_Ctx));

            SendSMS.Travail envoye = _Sms.SetPlanifierEnvoi(_Ctx, brouillon.id_travail);
            // Planning the draft sends it and spends its 2 credits. A campaign created with
            // envoiAuto is already sent, so the balance drops by 2+2 = 4.
            Assert.Equal(new object[] { CampaignStates.Sent, 2m }, new object[] { envoye.statut, envoye.credit_sms_reel });
            Assert.Equal(CampaignStates.Sent, Create(true).statut);
            Assert.Equal(solde - 4, _Sms.GetSoldeSMS(_Ctx));
        }

        [Fact]
        public void CancelAndRead_GiveTheCampaignsState()
        {
            long id = Create(false).id_travail;
            Assert.Equal(CampaignStates.Canceled, _Sms.SetAnnulerEnvoi(_Ctx, id).statut);
            Assert.Equal(CampaignStates.Canceled, _Sms.SetObtenirTravail(_Ctx, id).statut);
        }

        [Fact]
        public void History_HoldsTheCampaignsOfTheDays_AndTheStatementThoseOfTheMonth()
        {
            long id = Create(false).id_travail;

            Assert.Equal(id, _Sms.GetObtenirHistorique(_Ctx, DateTime.Today, DateTime.Today).Single().id_travail);
            // The history covers the day range given, so the three earlier days hold nothing. The
            // statement covers the month of the given date.
            Assert.Empty(_Sms.GetObtenirHistorique(_Ctx, DateTime.Today.AddDays(-3), DateTime.Today.AddDays(-1)));
            Assert.Contains("<td>" + new string('T', 124) + "...</td>", _Sms.GetReleveUtilisation(_Ctx, DateTime.Today));
            Assert.DoesNotContain("<td>T", _Sms.GetReleveUtilisation(_Ctx, DateTime.Today.AddMonths(-1)));
        }

        [Fact]
        public async System.Threading.Tasks.Task SenderName_IsSavedWithoutAccents()
        {
            _Sms.SetExpediteur(_Ctx, "Boutique Éléonore");
            using (System.Net.Http.HttpClient client = new System.Net.Http.HttpClient())
            {
                client.DefaultRequestHeaders.Add("X-Api-Key", "test/cle");
                // Reads the account straight from the service, not through SendSMS, to see the
                // stored sender name.
                Assert.Equal("Boutique Eleonore", (await new AccountsClient(client).GetAccountAsync(_Ctx.IOLicence.CustomerCode)).SenderNameForSMS);
            }
        }

        [Fact]
        public void ServiceErrors_BecomeMessages()
        {
            // An empty body is refused with the service's own reason. An unknown id becomes a
            // generic message that keeps the ApiException as its inner exception.
            Exception refus = Assert.Throws<Exception>(() => Create(false, ""));
            Assert.StartsWith("Le service SMS a refusé l'opération : Le message est vide.", refus.Message);
            Exception inconnu = Assert.Throws<Exception>(() => _Sms.SetObtenirTravail(_Ctx, 999999));
            Assert.StartsWith("Une erreur s'est produit lors de l'interaction avec notre service de SMS : ", inconnu.Message);
            Assert.IsType<ApiException>(inconnu.InnerException);
        }
    }
}
