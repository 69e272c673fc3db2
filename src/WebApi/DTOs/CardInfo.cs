/*
 * Deserialization shapes for card lookups. CardInstance holds a results list of CardInfo plus a
 * count, and each CardInfo nests one Account with its balances. Most numbers and dates are
 * nullable, so an absent JSON key leaves null rather than zero or a default DateTime.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace LormeDor.Front.Plugin.LogusDiscount.WebApi.DTOs
{
    /// <summary>
    /// Top-level wrapper. CardInfo starts as an empty list, so a body without results still yields
    /// a non-null list.
    /// </summary>
    public class CardInstance
    {
        [JsonProperty("results")]
        public List<CardInfo> CardInfo { get; set; } = new List<CardInfo>();
        /// <summary>
        /// Starts at 0, but because it is nullable it becomes null if the JSON sends null
        /// explicitly.
        /// </summary>
        [JsonProperty("count")]
        public int? Count { get; set; } = 0;
    }

    /// <summary>
    /// Balance figures attached to a card. Each is nullable, so a missing balance can be told apart
    /// from a zero one.
    /// </summary>
    public class Account
    {
        [JsonProperty("id")]
        public int? Id { get; set; }
        [JsonProperty("balance_debit")]
        public decimal? BalanceDebit { get; set; }
        [JsonProperty("balance_expirable")]
        public decimal? BalanceExpirable { get; set; }
        [JsonProperty("balance_credit")]
        public decimal? BalanceCredit { get; set; }
        [JsonProperty("balance_level")]
        public decimal? BalanceLevel { get; set; }
        [JsonProperty("balance")]
        public decimal? Balance { get; set; }
        [JsonProperty("date_created")]
        public DateTime? DateCreated { get; set; }
        [JsonProperty("date_modified")]
        public DateTime? DateModified { get; set; }
        [JsonProperty("ext_date_created")]
        public DateTime? ExtDateCreated { get; set; }
        [JsonProperty("ext_date_modified")]
        public DateTime? ExtDateModified { get; set; }
    }

    public class CardInfo
    {
        [JsonProperty("id")]
        public int? Id { get; set; }
        [JsonProperty("issue_date")]
        public DateTime? IssueDate { get; set; }
        [JsonProperty("date_created")]
        public DateTime? DateCreated { get; set; }
        [JsonProperty("date_modified")]
        public DateTime? DateModified { get; set; }
        [JsonProperty("ext_date_created")]
        public DateTime? ExtDateCreated { get; set; }
        [JsonProperty("ext_date_modified")]
        public DateTime? ExtDateModified { get; set; }
        /// <summary>
        /// Non-nullable, so a card whose JSON omits is_active reads as inactive.
        /// </summary>
        [JsonProperty("is_active")]
        public bool IsActive { get; set; }
        [JsonProperty("card_no")]
        public string CardNo { get; set; } = string.Empty;
        [JsonProperty("customer_id")]
        public int? CustomerId { get; set; }
        [JsonProperty("issuer")]
        public string Issuer { get; set; } = string.Empty;
        /// <summary>
        /// Preset to an empty Account, so a response without an account key does not leave a null
        /// here.
        /// </summary>
        [JsonProperty("account")]
        public Account Account { get; set; } = new Account();
        [JsonProperty("current_tier_id")]
        public int? CurrentTierId { get; set; }
        [JsonProperty("current_tier_code")]
        public string CurrentTierCode { get; set; } = string.Empty;
        [JsonProperty("current_tier_name")]
        public string CurrentTierName { get; set; } = string.Empty;
        [JsonProperty("expected_tier_id")]
        public int? ExpectedTierId { get; set; }
        [JsonProperty("program_id")]
        public int? ProgramId { get; set; }
    }
}
