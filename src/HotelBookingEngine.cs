/*
 * Defines the contract a supplier adapter fulfils and the request and reply types passed to and
 * from it, as plain classes with public settable properties. Program deserializes search, price,
 * book and cancel requests from XML into these types and serializes the search reply.
 * XmlSerializer's needs therefore govern them: a public parameterless constructor and public
 * get/set members. A search request carries the agent's supplier accounts, city, stay dates and
 * rooms. The adapter fills the HotelSearchRS it is handed, while price, book and cancel return
 * text. Core's helpers write static hotel content into BasicPropertyInfoType and HotelRoomRS.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml.Serialization;

namespace HotelBookingEngine
{
    /// <summary>
    /// What the engine asks of every supplier adapter.
    /// </summary>
    public interface IHotel
    {
        /// <summary>
        /// Search writes into a response the caller created; Program hands it empty HotelStays and
        /// Filter. The other three methods return their reply as text, which Program prints as it
        /// is.
        /// </summary>
        void Search(HotelSearchRQ pSearchRequest, ref HotelSearchRS response);
        /// <summary>
        /// Program passes Request.HotelRef.HotelId of the same request here.
        /// </summary>
        string Price(HotelSearchRQ pSearchRequest, string HotelId);
        string Book(HotelBookRQ BookRequest);
        string CancelBookingRQRS(HotelCancelRQRS CancelRequest);
    }

    /// <summary>
    /// The agent's account with one supplier.
    /// </summary>
    public class AgentSupplierMapping
    {
        /// <summary>
        /// Compared exactly, case included, by Credentials.getCredentials; of duplicate codes only
        /// the first is ever used.
        /// </summary>
        public string SupplierCode { get; set; }
        public string UserName { get; set; }
        /// <summary>
        /// Handed out as the password of the supplier account.
        /// </summary>
        public string ApiKey { get; set; }
    }

    public class AgentType
    {
        /// <summary>
        /// Days before the supplier's deadline that the agent's own free cancellation ends.
        /// </summary>
        public int PrePaymentDeadline { get; set; }
        public string UserName { get; set; }
    }

    public class GeneralInfoType
    {
        public string ClientNationality { get; set; }
        public string RequestedCurrency { get; set; }
    }

    public class HotelSearchRQ
    {
        /// <summary>
        /// getCredentials answers false both for a null list and for a list without the supplier.
        /// </summary>
        public List<AgentSupplierMapping> AgentSupplierMapping { get; set; }
        public string TraceId { get; set; }
        /// <summary>
        /// "PRICE" for a price request.
        /// </summary>
        public string EchoToken { get; set; }
        public GeneralInfoType GeneralInfo { get; set; }
        public AgentType Agent { get; set; }
        public Request Request { get; set; }
        /// <summary>
        /// The static hotel content, filled by the code, not by the request file.
        /// </summary>
        [XmlIgnore]
        public DataSet dsHotelData { get; set; }
    }

    public class Request
    {
        public string MealType { get; set; }
        public HotelRefType HotelRef { get; set; }
        public HotelCityType HotelCity { get; set; }
        public StayDateRangeType StayDateRange { get; set; }
        public List<RoomStayCandidatesType> Rooms { get; set; }
    }

    public class HotelRefType
    {
        /// <summary>
        /// "GTHotelId|RateHawkId".
        /// </summary>
        public string HotelId { get; set; }
    }

    public class HotelCityType
    {
        /// <summary>
        /// The region id, or several comma-separated.
        /// </summary>
        public string RateHawkCode { get; set; }
        public string RateHawkHC { get; set; }
        public int GTCityId { get; set; }
        public string CountryCode { get; set; }
    }

    public class StayDateRangeType
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
    }

    public class RoomStayCandidatesType
    {
        public List<GuestCountType> GuestCounts { get; set; }
    }

    public class GuestCountType
    {
        /// <summary>
        /// "10" adults, "8" children.
        /// </summary>
        public string PaxCode { get; set; }
        public int Count { get; set; }
        /// <summary>
        /// The children's ages, comma-separated.
        /// </summary>
        public string Age { get; set; }
    }

    public class HotelSearchRS
    {
        public List<HotelStay> HotelStays { get; set; }
        public FilterType Filter { get; set; }
    }

    public class FilterType
    {
        public string Meals { get; set; }
    }

    public class HotelStay
    {
        public int SourceId { get; set; }
        public decimal TotalAmount { get; set; }
        public BasicPropertyInfoType BasicPropertyInfo { get; set; }
    }

    public class BasicPropertyInfoType
    {
        /// <summary>
        /// GetCommonHotelInfo_V1 reads the supplier id from here and writes back the combined code,
        /// so afterwards the field no longer holds the bare supplier id.
        /// </summary>
        public string HotelCode { get; set; }
        public string HotelName { get; set; }
        public string StarRating { get; set; }
        public AddressType Address { get; set; }
        public string HotelDescription { get; set; }
        public string PropertyType { get; set; }
        public string Latitude { get; set; }
        public string Longitude { get; set; }
        /// <summary>
        /// A single picture text taken from the static row's HotelPicture column, not a list.
        /// </summary>
        public string HotelPictures { get; set; }
        public string Meals { get; set; }
        public string CnxPolicy { get; set; }
        public string BedType { get; set; }
    }

    public class AddressType
    {
        public string[] AddressLines { get; set; }
    }

    public class HotelRoomRS
    {
        public string EchoToken { get; set; }
        public string TransactionIdentifier { get; set; }
        public DateTime TimeStamp { get; set; }
        public int SourceId { get; set; }
        public string HotelCode { get; set; }
        public string HotelName { get; set; }
        public string StarRating { get; set; }
        /// <summary>
        /// GetHotelData sets at most one image here, from the static row's picture.
        /// </summary>
        public Image[] Images { get; set; }
        public string HotelDescription { get; set; }
        public string Address { get; set; }
        public string Latitude { get; set; }
        public string Longitude { get; set; }
        public List<HotelFacilities> Facilities { get; set; }
        public int GTCityId { get; set; }
        public string CountryCode { get; set; }
        /// <summary>
        /// GetCityInfo fills this from the first static Hotel row of the city; it is null when the
        /// city has no rows.
        /// </summary>
        public string CityName { get; set; }
        public RoomsType[] RoomTypes { get; set; }
    }

    public class Image
    {
        public string Url { get; set; }
    }

    public class HotelFacilities
    {
        public string Type { get; set; }
        public string Description { get; set; }
        public string Value { get; set; }
    }

    public class RoomsType
    {
        public string RoomType { get; set; }
        public string BoardBasis { get; set; }
        public string FilterMealType { get; set; }
        public string AdditionalDetails { get; set; }
        public bool NonRefundable { get; set; }
        public decimal TotalPrice { get; set; }
        /// <summary>
        /// FilterRoomAmenities only ever sets these flags to true, so a fresh object means no
        /// amenity found.
        /// </summary>
        public BasicAmenity RoomAmenities { get; set; }
        public string OtherFacilities { get; set; }
        public CancelPenaltiesType CancelPolicies { get; set; }
        public string CnxPolicy { get; set; }
        public string RoomTypeCode { get; set; }
    }

    public class BasicAmenity
    {
        public bool AirConditioning { get; set; }
        public bool Minibar { get; set; }
        public bool Safe { get; set; }
        public bool Television { get; set; }
        public bool Wifi { get; set; }
        public bool Hairdryer { get; set; }
    }

    public class CancelPenaltiesType
    {
        /// <summary>
        /// getDefaultCancelPolicy replaces the whole array with a single full-stay entry.
        /// </summary>
        public CancelPenaltyType[] CancelPenalties { get; set; }
    }

    public class CancelPenaltyType
    {
        public AmountPercentType AmountPercent { get; set; }
        /// <summary>
        /// getCancelPolicyDeadLine moves Start and End back by the agent's PrePaymentDeadline days.
        /// </summary>
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
    }

    public class AmountPercentType
    {
        /// <summary>
        /// The default policy leaves this at 0 and sets only BasisType.
        /// </summary>
        public decimal Amount { get; set; }
        public AmountPercentTypeBasisType BasisType { get; set; }
    }

    /// <summary>
    /// FullStay is the only member, so it is also the zero value a fresh AmountPercentType already
    /// holds.
    /// </summary>
    public enum AmountPercentTypeBasisType
    {
        FullStay
    }

    public class HotelBookRQ
    {
        public string TraceId { get; set; }
        public string FileBookingId { get; set; }
        public List<AgentSupplierMapping> AgentSupplierMapping { get; set; }
        public AgentType Agent { get; set; }
        public string Remarks { get; set; }
        public string MobileNo { get; set; }
        public string EmailId { get; set; }
        public AccommodationType Accommodation { get; set; }
        public List<BookRoomType> Rooms { get; set; }
    }

    public class AccommodationType
    {
        /// <summary>
        /// As Price returned it.
        /// </summary>
        public string RoomTypeCode { get; set; }
    }

    public class BookRoomType
    {
        public List<GuestType> Adults { get; set; }
        public List<GuestType> Childs { get; set; }
    }

    public class GuestType
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public int Age { get; set; }
    }

    public class HotelBookRS
    {
        public string FileBookingId { get; set; }
        public string Status { get; set; }
        public string SupplierRef { get; set; }
    }

    public class HotelCancelRQRS
    {
        public string TraceId { get; set; }
        public string FileBookingId { get; set; }
        public List<AgentSupplierMapping> AgentSupplierMapping { get; set; }
        public string SupplierRef { get; set; }
        public decimal CancellationCharge { get; set; }
        public string CancelStatus { get; set; }
    }
}
