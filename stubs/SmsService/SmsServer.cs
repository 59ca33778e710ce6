// Stand-in for the outside SMS campaign service. It keeps accounts and campaigns in memory, counts
// and filters the recipients, plans and charges the credits, sends and cancels campaigns, and serves
// the account statement (HTML), the campaign history and the error CSV of the invalid numbers.
// Its JSON shapes are the client's contracts (Contracts.cs of norroZo's OpenAPIs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Vega.PolarisMailing;

namespace SmsService
{
    public static class SmsServer
    {
        // Settings: --urls (default http://127.0.0.1:5180); --InitialBalance (100) and
        // --MaxCreditPerMonth (0) of the accounts, created on first use.
        public static WebApplication Create(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            if (string.IsNullOrEmpty(builder.Configuration["urls"]))
                builder.WebHost.UseUrls("http://127.0.0.1:5180");
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            decimal balance = builder.Configuration.GetValue("InitialBalance", 100m);
            decimal maxCredit = builder.Configuration.GetValue("MaxCreditPerMonth", 0m);
            WebApplication app = builder.Build();

            object sync = new object();
            Dictionary<string, Account> accounts = new Dictionary<string, Account>();
            Dictionary<long, Campaign> campaigns = new Dictionary<long, Campaign>();
            Dictionary<long, List<string>> invalidNumbers = new Dictionary<long, List<string>>();
            // What is sent back is serialized here, inside the lock.
            Func<object, IResult> copy = value => Results.Ok(JsonSerializer.SerializeToElement(value, JsonSerializerOptions.Web));
            CultureInfo inv = CultureInfo.InvariantCulture;
            Func<string, string> encode = text => (text ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

            Func<string, Account> account = code =>
            {
                if (!accounts.ContainsKey(code))
                    accounts[code] = new Account() { Code = code, Balance = balance, MaxCreditPerMonth = maxCredit };
                return accounts[code];
            };
            Func<string, string, IResult> invalid = (field, message) =>
                Results.ValidationProblem(new Dictionary<string, string[]>() { { field, new[] { message } } });
            // Sends at once (null) or says why not: the planned credits are used and taken from the balance.
            Func<Campaign, IResult> dispatch = c =>
            {
                Account a = account(c.AccountCode);
                if (c.Status != CampaignStates.Draft)
                    return invalid("Status", "Seule une campagne en brouillon peut être envoyée.");
                if (a.MaxCreditPerMonth + a.Balance < c.CreditsPlanned)
                    return invalid("Credits", string.Format(inv, "Crédits insuffisants : {0} disponibles, {1} nécessaires.", a.MaxCreditPerMonth + a.Balance, c.CreditsPlanned));
                a.Balance -= c.CreditsPlanned;
                c.CreditsUsed = c.CreditsPlanned;
                c.CreditsPlanned = 0;
                c.Status = CampaignStates.Sent;
                return null;
            };

            Func<long, Func<Campaign, IResult>, IResult> withCampaign = (id, handle) =>
            {
                lock (sync)
                    return campaigns.ContainsKey(id) ? handle(campaigns[id]) : Results.NotFound();
            };

            app.Use(async (context, next) =>
            {
                string key = context.Request.Headers["X-Api-Key"];
                if (key == null || key.IndexOf('/') <= 0)
                    context.Response.StatusCode = 401;
                else
                    await next(context);
            });

            app.MapGet("/accounts/{code}", (string code) =>
            {
                lock (sync)
                    return copy(account(code));
            });

            app.MapPut("/accounts/{code}", (string code, AccountModification body) =>
            {
                lock (sync)
                    account(code).SenderNameForSMS = body.SenderNameForSMS;
                return Results.NoContent();
            });

            // The campaigns created between from and to, with the credits they used.
            app.MapGet("/accounts/{code}/statement.html", (string code, DateTimeOffset? from, DateTimeOffset? to) =>
            {
                StringBuilder html = new StringBuilder("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"></head><body>\n");
                lock (sync)
                {
                    List<Campaign> list = campaigns.Values.Where(c => c.AccountCode == code && !(c.DateCreation < from) && !(c.DateCreation > to)).OrderBy(c => c.DateCreation).ToList();
                    html.AppendFormat(inv, "<h1>Relevé du compte {0} du {1:dd/MM/yyyy} au {2:dd/MM/yyyy}</h1>\n<table>\n", encode(code), from, to);
                    html.Append("<tr><th>Campagne</th><th>Date</th><th>État</th><th>Crédits</th></tr>\n");
                    foreach (Campaign c in list)
                        html.AppendFormat(inv, "<tr><td>{0}</td><td>{1:dd/MM/yyyy HH:mm}</td><td>{2}</td><td>{3}</td></tr>\n", encode(c.Name), c.DateCreation, c.Status, c.CreditsUsed);
                    html.AppendFormat(inv, "<tr><th>Total</th><th>{0} campagne(s)</th><th></th><th>{1}</th></tr>\n</table>\n<p>Solde : {2}</p>\n", list.Count, list.Sum(c => c.CreditsUsed), account(code).Balance);
                }
                return Results.Content(html.Append("</body></html>\n").ToString(), "text/html", Encoding.UTF8);
            });

            app.MapPost("/campaigns", (CampaignModification m, bool? sendNow) =>
            {
                Campaign c = new CampaignEditable() { AccountCode = m.AccountCode, CampaignType = m.CampaignType, Name = m.Name, Title = m.Title, Message = m.Message, IsAdvertising = m.IsAdvertising };
                List<string> numbers = new List<string>(), malformed = new List<string>();
                Dictionary<string, string[]> errors = new Dictionary<string, string[]>();
                if (string.IsNullOrWhiteSpace(c.Message))
                    errors["Message"] = new[] { "Le message est vide." };
                string[] entries = (m.Recipients ?? "").Split('\r', '\n', ';', ',').Select(e => e.Trim()).Where(e => e.Length != 0).ToArray();
                if (entries.Length == 0)
                    errors["Recipients"] = new[] { "Aucun destinataire." };
                if (errors.Count != 0)
                    return Results.ValidationProblem(errors);

                // Valid: an optional '+' then 10 to 15 digits, once spaces and dots are removed.
                foreach (string entry in entries)
                {
                    string number = entry.Replace(" ", "").Replace(".", "");
                    if (Regex.IsMatch(number, @"^\+?[0-9]{10,15}$"))
                        numbers.Add(number);
                    else
                        malformed.Add(entry);
                }
                c.DateCreation = DateTimeOffset.Now;
                c.Status = CampaignStates.Draft;
                c.ReceiversCount = entries.Length;
                c.StatusFilteredInvalid = malformed.Count;
                // 160 characters for a single SMS, 153 for each part of a longer one.
                c.CreditsPlanned = (c.Message.Length <= 160 ? 1 : (c.Message.Length + 152) / 153) * numbers.Count;
                lock (sync)
                {
                    IResult refused = sendNow == true ? dispatch(c) : null;
                    if (refused != null)
                        return refused;
                    c.Id = campaigns.Count + 1;
                    campaigns[c.Id] = c;
                    invalidNumbers[c.Id] = malformed;
                    return copy(c);
                }
            });

            app.MapGet("/campaigns/{id}", (long id) => withCampaign(id, c => copy(c)));

            app.MapPut("/campaigns/{id}", (long id, bool? send) => withCampaign(id, c => (send == true ? dispatch(c) : null) ?? copy(c)));

            app.MapDelete("/campaigns/{id}", (long id) => withCampaign(id, c =>
            {
                if (c.Status == CampaignStates.Sent)
                    return invalid("Status", "Une campagne envoyée ne peut pas être annulée.");
                c.Status = CampaignStates.Canceled;
                c.CreditsPlanned = 0;
                return copy(c);
            }));

            // number;code;carrier for each invalid number, code 1 being a permanent failure.
            app.MapGet("/campaigns/{id}/errors.csv", (long id) => withCampaign(id, c =>
                Results.Text(string.Concat(invalidNumbers[id].Select(n => n + ";1;inconnu\n")), "text/plain", Encoding.UTF8)));

            app.MapGet("/campaigns", (string accountCode, CampaignStates? status, JobTypes? campaignType, bool? sortDescending, DateTimeOffset? createdBefore, DateTimeOffset? createdAfter, int? take) =>
            {
                lock (sync)
                {
                    // createdAfter is inclusive, createdBefore exclusive; a missing bound (null) keeps all.
                    List<Campaign> list = campaigns.Values.Where(c => (accountCode == null || c.AccountCode == accountCode)
                        && (status == null || c.Status == status) && (campaignType == null || c.CampaignType == campaignType)
                        && !(c.DateCreation < createdAfter) && !(c.DateCreation >= createdBefore)).OrderBy(c => c.DateCreation).ToList();
                    if (sortDescending == true)
                        list.Reverse();
                    return copy(new DataSetOfCampaign() { Data = list.Take(take ?? list.Count).ToList(), Total = list.Count });
                }
            });

            return app;
        }
    }
}
