/*
 * Plain property bags for the JSON replies of a hotel search and booking service, with no logic
 * and no shared state. One group covers search pages of hotels with their rates, cancellation
 * rules, taxes and commissions. Another covers order replies with ids, tokens and status. Nesting
 * follows the reply shape: a HotelResult or HotelList wraps a lowercase result page, which holds
 * Hotel entries, and each Hotel's Rate entries reach down to policies, penalties and taxes. Most
 * money and percent values are kept as strings, so callers must parse them before comparing or
 * doing arithmetic.
 */
using System;
using System.Collections.Generic;

namespace HotelSources
{
    /// <summary>
    /// Rootobject wraps the order-style Result with a capital R, not the paged hotel type result.
    /// </summary>
    public class Rootobject
    {
        public Result result { get; set; }
    }
    /// <summary>
    /// Search pages wrapped as {"HotelResults":[…]}, or the hotel/info reply's data.
    /// </summary>
    public class Root
    {
        public List<HotelResult> HotelResults { get; set; }
        public Data data { get; set; }
    }
    /// <summary>
    /// Debug has no properties, so none of the members of the reply's debug object are kept; at
    /// most it shows whether one was present.
    /// </summary>
    public class Debug
    {
    }
    public class HotelResult
    {
        public Debug debug { get; set; }
        public result result { get; set; }
        /// <summary>
        /// error is typed object, so its content stays in whatever untyped form the deserializer
        /// produces, and callers must inspect or cast it.
        /// </summary>
        public object error { get; set; }
    }
    public class HotelResults
    {
        public result result { get; set; }
    }

    /// <summary>
    /// Lowercase result is a separate type from Result below, which C# allows because it is
    /// case-sensitive; this one is the paged hotel list, while Result carries order fields.
    /// </summary>
    public class result
    {
        public List<Hotel> hotels { get; set; }
        /// <summary>
        /// next_page and total_pages default to false and 0 when the reply omits them, which looks
        /// the same as a last page.
        /// </summary>
        public bool next_page { get; set; }
        public int total_hotels { get; set; }
        public int total_pages { get; set; }
    }

    public class HotelList
    {
        public Debug debug { get; set; }
        public object error { get; set; }
        public result result { get; set; }
    }
    public class BedPlaces
    {
        public int child_cot_count { get; set; }
        public int extra_count { get; set; }
        public int main_count { get; set; }
        public int shared_with_children_count { get; set; }
    }

    /// <summary>
    /// Penalty and PenaltyInCharge have identical members but are separate types, so moving values
    /// between them means copying each field.
    /// </summary>
    public class Penalty
    {
        public string amount { get; set; }
        public string percent { get; set; }
        public string currency_code { get; set; }
        public string currency_rate_to_rub { get; set; }
    }

    public class PenaltyInCharge
    {
        public string amount { get; set; }
        public string percent { get; set; }
        public string currency_code { get; set; }
        public string currency_rate_to_rub { get; set; }
    }

    public class Policy
    {
        /// <summary>
        /// Nullable, so a bound the reply leaves out stays null rather than becoming
        /// DateTime.MinValue.
        /// </summary>
        public DateTime? start_at { get; set; }
        public DateTime? end_at { get; set; }
        public Penalty penalty { get; set; }
        public PenaltyInCharge penalty_in_charge { get; set; }
    }

    public class CancellationInfo
    {
        /// <summary>
        /// Null when the reply gives no free-cancellation deadline.
        /// </summary>
        public DateTime? free_cancellation_before { get; set; }
        public List<Policy> policies { get; set; }
    }

    public class Tax
    {
        public string amount { get; set; }
        public string currency_code { get; set; }
        public string trans_key { get; set; }
        /// <summary>
        /// A plain bool, so an omitted flag reads as false.
        /// </summary>
        public bool included_by_supplier { get; set; }
    }

    public class TaxData
    {
        public List<Tax> taxes { get; set; }
    }


    public class Perks
    {
    }

    public class Show
    {
    }

    public class Charge
    {
    }

    /// <summary>
    /// CommissionInfo holds only the empty Show and Charge, so no amounts survive in it;
    /// CommissionInfo2, built from Show2 and Charge2, keeps gross, net and commission amounts and
    /// is the one CancellationPenalty uses.
    /// </summary>
    public class CommissionInfo
    {
        public Show show { get; set; }
        public Charge charge { get; set; }
    }

    public class Show2
    {
        public string amount_gross { get; set; }
        public string amount_net { get; set; }
        public string amount_commission { get; set; }
    }

    public class Charge2
    {
        public string amount_gross { get; set; }
        public string amount_net { get; set; }
        public string amount_commission { get; set; }
    }

    public class CommissionInfo2
    {
        public Show2 show { get; set; }
        public Charge2 charge { get; set; }
    }
    public class CancellationPenalty
    {
        public string amount_charge { get; set; }
        public string amount_show { get; set; }
        public CommissionInfo2 commission_info { get; set; }
    }

    public class PaymentType
    {
        public TaxData tax_data { get; set; }
    }

    public class PaymentOptions
    {
        public List<PaymentType> payment_types { get; set; }
    }

    public class Rate
    {
        public string availability_hash { get; set; }
        /// <summary>
        /// Members typed object are left untyped, so reading them needs a cast or a check of the
        /// runtime value.
        /// </summary>
        public object available_rooms { get; set; }
        public string b2b_recommended_price { get; set; }
        public BedPlaces bed_places { get; set; }
        public List<object> bed_types { get; set; }
        public string book_hash { get; set; }
        public CancellationInfo cancellation_info { get; set; }
        public List<string> daily_prices { get; set; }
        public string hotelpage { get; set; }
        public string meal { get; set; }
        public List<object> images { get; set; }
        public object non_refundable { get; set; }
        public PaymentOptions payment_options { get; set; }
        public string rate_currency { get; set; }
        public string rate_price { get; set; }
        public object bar_rate_price_data { get; set; }
        public List<object> room_amenities { get; set; }
        public string room_description { get; set; }
        /// <summary>
        /// An int, so an absent group id reads as 0.
        /// </summary>
        public int room_group_id { get; set; }
        public string room_name { get; set; }
        public object room_size { get; set; }
        public string room_type_id { get; set; }
        public List<string> serp_filters { get; set; }
        public object smoking_policies { get; set; }
        public List<object> taxes { get; set; }
        public List<object> value_adds { get; set; }
        public object sell_price_limits { get; set; }
    }

    public class Hotel
    {
        public string id { get; set; }
        public List<Rate> rates { get; set; }
        public object bar_price_data { get; set; }
        public object available_rates { get; set; }
        public object rate_name_min { get; set; }
        public object rate_price_min { get; set; }
    }

    /// <summary>
    /// Result carries order fields such as ids, tokens, percent and status; Rootobject, HotelLists,
    /// BookRS and BookResponse use it, and it has nothing in common with the lowercase result page.
    /// </summary>
    public class Result
    {
        public List<string> ids { get; set; }
        public int order_id { get; set; }
        public string order_token { get; set; }
        public string partner_order_id { get; set; }
        public object pay_data3ds { get; set; }
        public int percent { get; set; }
        public string provider_order_id { get; set; }
        public string status { get; set; }
    }


    /// <summary>
    /// HotelLists holds an order Result despite its name; HotelList above is the one that holds the
    /// hotel page.
    /// </summary>
    public class HotelLists
    {
        public Debug debug { get; set; }
        public object error { get; set; }
        public Result result { get; set; }
    }

    public class BookRS
    {
        public Debug debug { get; set; }
        public object error { get; set; }
        public Result result { get; set; }
    }

    public class BookResponse
    {
        public Debug debug { get; set; }
        public object error { get; set; }
        /// <summary>
        /// BookRS has the same members, but there this property is named result in lowercase, while
        /// here it is Result.
        /// </summary>
        public Result Result { get; set; }
    }

}
