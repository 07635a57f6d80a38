/*
 * Runs one RateHawkApi server and one temporary working folder for every test class in the "api"
 * collection, and gives tests shared request builders. The fixture's field initializers pick a
 * unique folder, record the current directory and build the server on the port of the
 * RateHawkApiUrl setting. The constructor then moves the process into that folder and starts the
 * server, and Dispose undoes these steps in reverse. The Requests helpers build search, booking
 * and mapping objects with fixed dates and guests, and read XML replies back into types.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Xml.Serialization;
using HotelBookingEngine;
using RateHawkStub;
using Xunit;

namespace HotelBookingEngine.Tests
{
    /// <summary>
    /// Starts the RateHawk API stand-in on the port that the test settings' API base names (the
    /// settings are loaded before any test runs) and works in a temporary folder, which the
    /// relative LogPath setting puts the logs in.
    /// </summary>
    public class ApiFixture : IDisposable
    {
        /// <summary>
        /// A GUID in "N" format is 32 hex digits with no hyphens, so each fixture gets its own
        /// folder and leftover folders from other runs never clash.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "hbe-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Field initializers run before the constructor body, so this holds the directory from
        /// before the change at the next steps, which Dispose restores.
        /// </summary>
        private readonly string startFolder = Environment.CurrentDirectory;
        /// <summary>
        /// The port comes from the configured URL, so the adapter's calls reach this server. A URL
        /// with no explicit port yields the scheme default, and a missing setting makes the Uri
        /// constructor throw before any test runs.
        /// </summary>
        private readonly RateHawkApi api = new RateHawkApi(new Uri(ConfigurationManager.AppSettings["RateHawkApiUrl"]).Port);

        public ApiFixture()
        {
            Directory.CreateDirectory(folder);
            // Changing the process working directory makes relative paths, including LogPath,
            // resolve inside the temporary folder, so logs land where AuditLog and the final
            // delete expect them.
            Environment.CurrentDirectory = folder;
            api.Start();
        }

        public void Dispose()
        {
            // The server stops first, then the directory is restored, since the folder being
            // deleted must not be the current directory.
            api.Stop();
            Environment.CurrentDirectory = startFolder;
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Reads the whole log anew on each access. It throws if the log has not been written yet.
        /// </summary>
        public string AuditLog => File.ReadAllText(Path.Combine(folder, ConfigurationManager.AppSettings["LogPath"], "Audit.log"));
    }

    /// <summary>
    /// xUnit builds one ApiFixture for this collection, shares it across every class marked
    /// [Collection("api")], and runs those classes one after another rather than in parallel.
    /// </summary>
    [CollectionDefinition("api")]
    public class ApiCollection : ICollectionFixture<ApiFixture>
    {
    }

    public static class Requests
    {
        /// <summary>
        /// Static initializers run in textual order, so Checkin is set before Checkout reads it.
        /// Both are fixed when the type first loads: 30 and 33 days from that day.
        /// </summary>
        public static readonly DateTime Checkin = DateTime.Today.AddDays(30), Checkout = Checkin.AddDays(3);

        /// <summary>
        /// Tests pass a code other than "RHK" to leave the adapter without RateHawk credentials.
        /// </summary>
        public static List<AgentSupplierMapping> Mapping(string supplierCode = "RHK")
        {
            return new List<AgentSupplierMapping> { new AgentSupplierMapping { SupplierCode = supplierCode, UserName = "agent", ApiKey = "key" } };
        }

        /// <summary>
        /// Two adults in one room for three nights, a month ahead; the agent's deadline is a day
        /// before the supplier's.
        /// </summary>
        public static HotelSearchRQ Search(string traceId, string regions, int gtCityId, string hotelId = null, string echoToken = "SEARCH")
        {
            // hotelId must contain '|' when given, because the part after it becomes RateHawkHC.
            // For example, "5001|bcn_mar_blau" gives "bcn_mar_blau", while an id without '|'
            // throws at Split(...)[1].
            return new HotelSearchRQ
            {
                AgentSupplierMapping = Mapping(),
                TraceId = traceId,
                EchoToken = echoToken,
                GeneralInfo = new GeneralInfoType { RequestedCurrency = "EUR" },
                Agent = new AgentType { PrePaymentDeadline = 1, UserName = "agent" },
                Request = new Request
                {
                    HotelRef = hotelId == null ? null : new HotelRefType { HotelId = hotelId },
                    HotelCity = new HotelCityType { RateHawkCode = regions, RateHawkHC = hotelId?.Split('|')[1], GTCityId = gtCityId, CountryCode = "ES" },
                    StayDateRange = new StayDateRangeType { Start = Checkin, End = Checkout },
                    Rooms = new List<RoomStayCandidatesType>
                    {
                        new RoomStayCandidatesType { GuestCounts = new List<GuestCountType> { new GuestCountType { PaxCode = "10", Count = 2 } } }
                    }
                }
            };
        }

        public static HotelSearchRS EmptyReply()
        {
            // The adapter fills the reply through a ref parameter, so the list and filter start
            // non-null.
            return new HotelSearchRS { HotelStays = new List<HotelStay>(), Filter = new FilterType() };
        }

        public static HotelBookRQ Book(string traceId, string roomTypeCode)
        {
            // FileBookingId is derived from the trace id, e.g. "BOOK-1" gives "FB-BOOK-1", which
            // the booking test expects echoed back.
            return new HotelBookRQ
            {
                TraceId = traceId,
                FileBookingId = "FB-" + traceId,
                AgentSupplierMapping = Mapping(),
                Agent = new AgentType { UserName = "agent" },
                Accommodation = new AccommodationType { RoomTypeCode = roomTypeCode },
                Rooms = new List<BookRoomType>
                {
                    new BookRoomType { Adults = new List<GuestType> { new GuestType { FirstName = "Ana", LastName = "Garcia" }, new GuestType { FirstName = "Tom", LastName = "Baker" } } }
                }
            };
        }

        public static T Read<T>(string xml)
        {
            // Adapter methods return XML text. An empty string cannot be deserialized, so
            // error-path tests compare the text with "" instead of calling this.
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));
        }
    }
}
