/*
 * Shared helpers for the supplier adapters: XML serialization of replies, agent credential lookup,
 * file-based logs and booking records, the static hotel content, and normalizing of meals,
 * cancellation deadlines, amenities and room names. Audit keeps everything as files under the
 * LogPath folder, and its save, read and append operations share one lock so parallel searches and
 * a background save cannot interleave. HotelStaticData loads the static DataSet once on first use
 * and hands out filtered copies of its tables. HotelProperty copies those rows into search stays
 * and room replies. The other static helpers keep no state of their own, so they can be called in
 * any order.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;
using HotelBookingEngine;

namespace Core
{
    public enum EventType
    {
        SearchRQ,
        Booking,
        Book,
        Cancel
    }

    /// <summary>
    /// Its member names are matched as text against the HotelSource column of SupplierHotel, so
    /// renaming a member changes which rows match.
    /// </summary>
    public enum HotelSource
    {
        RateHawk
    }

    public class CommonCancelPolicy
    {
        public decimal Amount { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public string Room { get; set; }
    }

    public static class Common
    {
        /// <summary>
        /// Serializes with the runtime type of value, so a subclass keeps its own members; a null
        /// value throws at GetType. Writing to a StringWriter makes the XML declaration say utf-16,
        /// whatever encoding the text is later stored in.
        /// </summary>
        public static string Serialize(object value)
        {
            using (StringWriter writer = new StringWriter())
            {
                new XmlSerializer(value.GetType()).Serialize(writer, value);
                return writer.ToString();
            }
        }
    }

    public static class EncryptDecryptData
    {
        /// <summary>
        /// An opaque token for a text the engine hands out and takes back.
        /// </summary>
        public static string Encode(string text)
        {
            // The token is Base64 of the text's UTF-8 bytes, and Convert.FromBase64String turns it
            // back: "ab" gives "YWI=". A null text makes GetBytes throw.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }
    }

    public static class Credentials
    {
        /// <summary>
        /// Gives the agent's user and key for the supplier code; false when the agent has no account
        /// with that supplier. pIsActive is part of the callers' signature and not read here.
        /// </summary>
        public static bool getCredentials(List<AgentSupplierMapping> mappings, ref string userName, ref string password, ref string hotelCodeReplacements, string traceId, string supplierCode, bool pIsActive)
        {
            // The first mapping whose SupplierCode equals supplierCode exactly, case included,
            // wins. A null list gives false just like an unmatched code, and on false the ref
            // values keep what the caller passed in.
            AgentSupplierMapping mapping = mappings?.FirstOrDefault(m => m.SupplierCode == supplierCode);
            if (mapping == null)
                return false;
            userName = mapping.UserName;
            password = mapping.ApiKey;
            return true;
        }
    }

    /// <summary>
    /// The saved supplier messages and the logs, as files under the LogPath setting's folder.
    /// </summary>
    public static class Audit
    {
        /// <summary>
        /// Parallel searches save and log at once, and a search saves its reply in the background: one
        /// file operation at a time.
        /// </summary>
        private static readonly object logLock = new object();

        private static string LogFolder
        {
            // Read on every call; a relative setting is resolved against the process's current
            // directory, and a missing setting makes GetFullPath throw.
            get { return Path.GetFullPath(ConfigurationManager.AppSettings["LogPath"]); }
        }

        private static string FilePath(string name, string ext)
        {
            // name may carry sub-folders and the extension may be empty: FilePath("Bookings/42",
            // "") gives LogFolder/Bookings/42.xml.
            return Path.Combine(LogFolder, name + "." + (string.IsNullOrEmpty(ext) ? "xml" : ext));
        }

        public static void SaveXml(string name, string text, string ext)
        {
            string path = FilePath(name, ext);
            lock (logLock)
            {
                // Creating the folder first lets a name with sub-folders be written on first use;
                // an existing file is overwritten, and a null text leaves an empty file.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, text ?? string.Empty);
            }
        }

        public static bool IsExist(string name, string ext)
        {
            // Reads take the same lock as SaveXml, so they never see a file that a background save
            // is halfway through writing.
            lock (logLock)
                return File.Exists(FilePath(name, ext));
        }

        public static string FetchHotelXml(string name, string ext)
        {
            // A missing file makes File.ReadAllText throw FileNotFoundException.
            lock (logLock)
                return File.ReadAllText(FilePath(name, ext));
        }

        public static void Add(string traceId, string eventType, string message, string detail, string supplier, bool success, string request, string response, int supplierCount = 0, int parseCount = 0)
        {
            // Writes one tab-separated line to Audit.log: time, trace, event, supplier, OK or
            // FAIL, message, the counts as supplierCount/parseCount (12 and 10 give "12/10"),
            // detail, request and response.
            AppendLine("Audit.log", traceId, eventType, supplier, success ? "OK" : "FAIL", message, supplierCount + "/" + parseCount, detail, request, response);
        }

        public static void HotelBookingLog(string traceId, string eventType, string message, string detail, string supplier, bool success)
        {
            // Booking.log lines share their first six columns with Audit.log, and then hold only
            // the detail.
            AppendLine("Booking.log", traceId, eventType, supplier, success ? "OK" : "FAIL", message, detail);
        }

        private static void AppendLine(string file, params string[] fields)
        {
            // Null fields become empty and CR or LF become spaces, so each entry stays on one line
            // and a null field still takes its column. The "s" format leads each line with a
            // sortable local timestamp.
            string line = DateTime.Now.ToString("s") + "\t" + string.Join("\t", fields.Select(f => (f ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ')));
            lock (logLock)
            {
                // The folder is created on every append, so logging works before anything has been
                // saved.
                Directory.CreateDirectory(LogFolder);
                File.AppendAllText(Path.Combine(LogFolder, file), line + Environment.NewLine);
            }
        }

        /// <summary>
        /// Keeps the booking's record as Bookings/{fileBookingId}.xml; no database here.
        /// </summary>
        public static void InsertBookingDetail(string fileBookingId, string traceId, string source, string userName, string status, string supplierRequest, string supplierResponse, string bookRequest, string bookResponse, string supplier)
        {
            // Each value goes in as element text, so the supplier and book messages are stored
            // XML-escaped rather than as nested elements; a null value gives an empty element.
            XElement record = new XElement("Booking",
                new XElement("FileBookingId", fileBookingId), new XElement("TraceId", traceId), new XElement("Source", source),
                new XElement("UserName", userName), new XElement("Status", status), new XElement("Supplier", supplier),
                new XElement("SupplierRequest", supplierRequest), new XElement("SupplierResponse", supplierResponse),
                new XElement("BookRequest", bookRequest), new XElement("BookResponse", bookResponse));
            // A second record with the same fileBookingId overwrites the earlier one.
            SaveXml("Bookings/" + fileBookingId, record.ToString(), "xml");
        }

        /// <summary>
        /// Copies every saved file of the trace to Bookings/{fileBookingId}/, keeping its sub-folder.
        /// </summary>
        public static void CopyLogsByTraceId(string traceId, string fileBookingId, string supplier)
        {
            string target = Path.Combine(LogFolder, "Bookings", fileBookingId);
            // Matches the trace id anywhere in a file name, in every sub-folder of the log folder.
            // Directory.GetFiles throws if the folder does not exist yet.
            foreach (string file in Directory.GetFiles(LogFolder, "*" + traceId + "*", SearchOption.AllDirectories))
            {
                // Files already under the target are skipped, so running this again does not copy
                // the earlier copies into themselves.
                if (file.StartsWith(target))
                    continue;
                // Cutting off the log folder and its separator keeps the sub-folder:
                // LogFolder/Search/T1.xml lands in Bookings/{fileBookingId}/Search/T1.xml.
                string copy = Path.Combine(target, file.Substring(LogFolder.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                // true lets a copy from an earlier run be overwritten.
                File.Copy(file, copy, true);
            }
        }

        public static string SerializeError(string message, string traceId)
        {
            // XAttribute throws on a null value, hence the empty-string fallback.
            // DisableFormatting puts the whole ErrorRS element, its TraceId attribute and its
            // Message child on one line.
            return new XElement("ErrorRS", new XAttribute("TraceId", traceId ?? string.Empty), new XElement("Message", message)).ToString(SaveOptions.DisableFormatting);
        }
    }

    /// <summary>
    /// The static hotel content: the StaticDataFile setting's DataSet XML, with the tables Hotel (the
    /// engine's hotels, a column a supplier with its ids), SupplierHotel (each supplier's own list)
    /// and Facility.
    /// </summary>
    public class HotelStaticData
    {
        /// <summary>
        /// Lazy loads the file once, on the first query from any thread, and every later query
        /// reads the cached DataSet. The path is taken beside the program, and a failed load
        /// rethrows on each later access.
        /// </summary>
        private static readonly Lazy<DataSet> content = new Lazy<DataSet>(() =>
        {
            DataSet data = new DataSet();
            data.ReadXml(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["StaticDataFile"]));
            return data;
        });

        /// <summary>
        /// GTCityId, GTHotelId, HotelSource, CountryCode and Id are the filter inputs of the
        /// instance Get methods: set the ones a method reads, then call it.
        /// </summary>
        public int GTCityId { get; set; }
        public string GTHotelId { get; set; }
        public string Id { get; set; }
        public HotelSource HotelSource { get; set; }
        public string CountryCode { get; set; }

        /// <summary>
        /// Each Hotel row of the city gives the supplier column's comma-separated ids, trimmed and
        /// with empty pieces dropped: "a1, b2," gives a1 and b2. A null cell gives none, and a
        /// supplier with no such column makes Field throw. The city id is compared as text, so 12
        /// matches only "12".
        /// </summary>
        public static List<string> GetHotelId(string supplier, int gtCityId)
        {
            return Rows("Hotel", r => r.Field<string>("GTCityId") == gtCityId.ToString())
                .SelectMany(r => (r.Field<string>(supplier) ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                .Select(id => id.Trim()).ToList();
        }

        public DataSet GetHotelDetailCityWise()
        {
            return Tables(Table("Hotel", r => r.Field<string>("GTCityId") == GTCityId.ToString()));
        }

        public DataSet GetHotelDetailByGTHotelId()
        {
            return Tables(Table("Hotel", r => r.Field<string>("GTHotelId") == GTHotelId));
        }

        /// <summary>
        /// Compares against the enum's name, such as "RateHawk", and against CountryCode exactly,
        /// case included.
        /// </summary>
        public DataSet GetTempHotelList()
        {
            return Tables(Table("SupplierHotel", r => r.Field<string>("HotelSource") == HotelSource.ToString() && r.Field<string>("CountryCode") == CountryCode));
        }

        public DataSet GetTempHotelList_HotelWise()
        {
            // One predicate serves both tables, so Facility needs HotelSource and HotelCode
            // columns too. In the result, table 0 is SupplierHotel and table 1 is Facility.
            Func<DataRow, bool> ofHotel = r => r.Field<string>("HotelSource") == HotelSource.ToString() && r.Field<string>("HotelCode") == Id;
            return Tables(Table("SupplierHotel", ofHotel), Table("Facility", ofHotel));
        }

        private static IEnumerable<DataRow> Rows(string table, Func<DataRow, bool> match)
        {
            // An unknown table name gives a null table here, and the query on it throws.
            return content.Value.Tables[table].AsEnumerable().Where(match);
        }

        private static DataTable Table(string table, Func<DataRow, bool> match)
        {
            // Clone copies the schema and table name but no rows, and ImportRow copies each match.
            // Callers therefore get tables detached from the cache: editing them leaves the cache
            // as it was, and the new tables can be added to another DataSet.
            DataTable rows = content.Value.Tables[table].Clone();
            foreach (DataRow row in Rows(table, match))
                rows.ImportRow(row);
            return rows;
        }

        private static DataSet Tables(params DataTable[] tables)
        {
            DataSet data = new DataSet();
            // Tables keep their argument order, and callers read them by index.
            data.Tables.AddRange(tables);
            return data;
        }
    }

    public static class HotelProperty
    {
        /// <summary>
        /// Fills the stay from the static row mapped to its supplier hotel id and makes HotelCode
        /// "GTHotelId|id"; an unmapped id gets "|id".
        /// </summary>
        public static void GetCommonHotelInfo_V1(Dictionary<string, DataRow> hotelDict, ref HotelSearchRS response, ref HotelStay stay, string supplierColumn)
        {
            BasicPropertyInfoType info = stay.BasicPropertyInfo;
            string id = info.HotelCode;
            // The lookup is exact on the supplier id the stay holds. An unmatched stay keeps every
            // other field unchanged.
            if (!hotelDict.TryGetValue(id, out DataRow row))
            {
                info.HotelCode = "|" + id;
                return;
            }
            info.HotelName = row.Field<string>("HotelName");
            info.StarRating = row.Field<string>("StarRating");
            info.HotelDescription = row.Field<string>("Description");
            info.PropertyType = row.Field<string>("PropertyType");
            info.Latitude = row.Field<string>("Latitude");
            info.Longitude = row.Field<string>("Longitude");
            info.HotelPictures = row.Field<string>("HotelPicture");
            string address = row.Field<string>("Address");
            // The address is set only when present, so a blank one leaves the stay's own. The
            // other fields are overwritten even with null.
            if (!string.IsNullOrEmpty(address))
                info.Address = new AddressType { AddressLines = new[] { address } };
            // GTHotelId "55" and id "abc" give "55|abc".
            info.HotelCode = row.Field<string>("GTHotelId") + "|" + id;
        }

        public static void GetHotelData(ref HotelRoomRS roomRS, DataSet ds, ref BasicAmenity amenity, ref string otherFacilities)
        {
            // Only the first row of the first table is read; an empty DataSet or empty table
            // leaves roomRS as it was.
            if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                return;
            DataRow row = ds.Tables[0].Rows[0];
            roomRS.HotelName = row.Field<string>("HotelName");
            roomRS.StarRating = row.Field<string>("StarRating");
            roomRS.HotelDescription = row.Field<string>("Description");
            roomRS.Address = row.Field<string>("Address");
            roomRS.Latitude = row.Field<string>("Latitude");
            roomRS.Longitude = row.Field<string>("Longitude");
            string picture = row.Field<string>("HotelPicture");
            // Images is replaced only when a picture is present.
            if (!string.IsNullOrEmpty(picture))
                roomRS.Images = new[] { new Image { Url = picture } };
        }

        public static void GetCityInfo(ref HotelRoomRS roomRS, HotelCityType hotelCity)
        {
            // The city's first Hotel row supplies the name. A city with no rows gives null, and no
            // exception, because the filtered table exists even when empty.
            DataSet city = new HotelStaticData { GTCityId = hotelCity.GTCityId }.GetHotelDetailCityWise();
            roomRS.CityName = city.Tables[0].AsEnumerable().Select(r => r.Field<string>("CityName")).FirstOrDefault();
        }
    }

    /// <summary>
    /// Maps a supplier's meal name to the engine's master board basis: RO, BB, HB, FB or AI.
    /// </summary>
    public static class MapHotelBoardBasis
    {
        private static readonly string[] masterCodes = { "RO", "BB", "HB", "FB", "AI" };

        public static string GetMappedBoardBasis(string name)
        {
            // Null stays null and "" stays "". A master code comes back trimmed and upper-cased,
            // so " bb " gives "BB".
            if (string.IsNullOrEmpty(name) || IsMasterBoardBasis(name.Trim().ToUpper()))
                return name?.Trim().ToUpper();
            // Hyphens and underscores count as spaces, so "Full-Board" reads as full board.
            string meal = name.ToLower().Replace('-', ' ').Replace('_', ' ');
            // The order of the tests decides mixed names: "Half board incl. breakfast" gives HB,
            // because half board is tested before breakfast.
            if (meal.Contains("all inclusive"))
                return "AI";
            if (meal.Contains("full board"))
                return "FB";
            if (meal.Contains("half board"))
                return "HB";
            if (meal.Contains("breakfast"))
                return "BB";
            if (meal.Contains("room only") || meal.Contains("nomeal") || meal.Contains("no meal"))
                return "RO";
            // An unknown meal comes back exactly as given, untrimmed and in its own case.
            return name;
        }

        public static bool IsMasterBoardBasis(string code)
        {
            // The match is exact and case-sensitive; GetMappedBoardBasis trims and upper-cases
            // before asking.
            return masterCodes.Contains(code);
        }
    }

    public static class CancelPolicy
    {
        /// <summary>
        /// The agent's free cancellation ends prePaymentDays before the supplier's deadline.
        /// </summary>
        public static string getCnxPolicy(DateTime deadline, int prePaymentDays)
        {
            // A deadline 10 days away with 3 days gives a free period that ends in 7 days. The
            // time of day counts, so an agent deadline earlier today already gives Non Refundable.
            DateTime agentDeadline = deadline.AddDays(-prePaymentDays);
            return agentDeadline > DateTime.Now ? "Free CXL until " + agentDeadline.ToString("dd/MM/yyyy") : "Non Refundable";
        }

        public static void getCancelPolicyDeadLine(ref CancelPenaltyType penalty, AgentType agent, DateTime from, DateTime to, string traceId, string supplier, ref List<CancelPenaltyType> penalties)
        {
            // Both ends move back by the agent's days, so 2 days moves the whole window two days
            // earlier. The list receives the same instance the caller holds, so later edits to
            // penalty show there too.
            penalty.Start = from.AddDays(-agent.PrePaymentDeadline);
            penalty.End = to.AddDays(-agent.PrePaymentDeadline);
            penalties.Add(penalty);
        }

        public static void getDefaultCancelPolicy(ref CancelPenaltiesType penalties, DateTime end)
        {
            // Replaces any penalties already there with one full-stay penalty running from today's
            // midnight to end. Amount stays 0, because only the basis is set.
            penalties.CancelPenalties = new[]
            {
                new CancelPenaltyType { AmountPercent = new AmountPercentType { BasisType = AmountPercentTypeBasisType.FullStay }, Start = DateTime.Now.Date, End = end }
            };
        }
    }

    public static class FilterHotelAmenity
    {
        /// <summary>
        /// Sets the room amenity flags named in "a|b|…".
        /// </summary>
        public static void FilterRoomAmenities(string amenities, ref BasicAmenity amenity)
        {
            // A null text throws here. Each piece sets at most one flag, the first match in this
            // order, so "safe tv" sets Safe only. Flags are only ever set, never cleared, so
            // repeated calls add up: "Air conditioning|Free WiFi" sets AirConditioning and Wifi.
            foreach (string name in amenities.ToLower().Split('|'))
            {
                if (name.Contains("air conditioning"))
                    amenity.AirConditioning = true;
                else if (name.Contains("minibar") || name.Contains("mini bar"))
                    amenity.Minibar = true;
                else if (name.Contains("safe"))
                    amenity.Safe = true;
                else if (name.Contains("tv") || name.Contains("television"))
                    amenity.Television = true;
                else if (name.Contains("wi-fi") || name.Contains("wifi") || name.Contains("internet"))
                    amenity.Wifi = true;
                else if (name.Contains("hairdryer") || name.Contains("hair dryer"))
                    amenity.Hairdryer = true;
            }
        }
    }

    public static class HotelRoomsInfo
    {
        /// <summary>
        /// One text for a rate's rooms, equal names told once.
        /// </summary>
        public static string GetHotelRoomInfo(List<string> rooms)
        {
            // Distinct is case-sensitive and keeps first occurrences in order: Double, Double,
            // Twin gives "Double, Twin". An empty list gives an empty string, and a null list
            // throws.
            return string.Join(", ", rooms.Distinct());
        }
    }
}
