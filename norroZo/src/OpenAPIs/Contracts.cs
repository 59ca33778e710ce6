/*
 * JSON shapes sent to and received from the SMS campaign service, serialized by Newtonsoft on the
 * client side. Property names must match the service's JSON fields, which is why ValidationError
 * keeps lowercase names. Enum members carry explicit numbers, so a missing value deserializes to
 * the zero member (PremiumSMS, Draft).
 */
using System;
using System.Collections.Generic;

namespace Vega.PolarisMailing
{
    // Data shapes exchanged as JSON with the SMS campaign service.
    public class Account
    {
        public string Code { get; set; }
        public string SenderNameForSMS { get; set; }
        /// <summary>
        /// Credits are decimals, so fractional amounts survive the round trip.
        /// </summary>
        public decimal Balance { get; set; }
        public decimal MaxCreditPerMonth { get; set; }
    }

    public class AccountModification
    {
        public string SenderNameForSMS { get; set; }
    }

    public enum JobTypes
    {
        /// <summary>
        /// The only member, and also the default of CampaignType on a new object.
        /// </summary>
        PremiumSMS = 0
    }

    public enum CampaignStates
    {
        /// <summary>
        /// As the zero member, Draft is the Status of any campaign whose JSON omits the field.
        /// </summary>
        Draft = 0,
        Sent = 1,
        Canceled = 2
    }

    public class Campaign
    {
        public long Id { get; set; }
        public string AccountCode { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public bool IsAdvertising { get; set; }
        public JobTypes CampaignType { get; set; }
        public DateTimeOffset DateCreation { get; set; }
        public CampaignStates Status { get; set; }
        /// <summary>
        /// Three credit counters: planned ahead of sending, booked, and actually used.
        /// </summary>
        public decimal CreditsPlanned { get; set; }
        public decimal CreditsBooked { get; set; }
        public decimal CreditsUsed { get; set; }
        public int ReceiversCount { get; set; }
        /// <summary>
        /// Per-campaign counts of recipients that were blocked, filtered as invalid, or failed.
        /// </summary>
        public int StatusFilteredBlocked { get; set; }
        public int StatusFilteredInvalid { get; set; }
        public int StatusFailed { get; set; }
    }

    // A campaign as the service returns it.
    public class CampaignEditable : Campaign
    {
    }

    public class CampaignModification
    {
        public string AccountCode { get; set; }
        public JobTypes CampaignType { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public bool IsAdvertising { get; set; }
        // One phone number a line (';' and ',' also separate them).
        public string Recipients { get; set; }
    }

    public class DataSetOfCampaign
    {
        /// <summary>
        /// The campaigns returned for one query, with Total as a separate count.
        /// </summary>
        public List<Campaign> Data { get; set; }
        public int Total { get; set; }
    }

    // Body of a 400 answer: the messages of each rejected field.
    public class ValidationError
    {
        public int status { get; set; }
        /// <summary>
        /// Keyed by field name, each field mapping to all of its messages.
        /// </summary>
        public IDictionary<string, string[]> errors { get; set; }
    }
}
