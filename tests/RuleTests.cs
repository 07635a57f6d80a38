/*
 * Checks the adapter's guards, error handling and helper rules against the shared RateHawkApi
 * server: a request without an RHK mapping is never sent, an unmapped hotel yields no stays, and
 * supplier errors come back as empty text. Audit files and the fixture's log show what was or was
 * not sent. It also checks meal-to-board-basis mapping and the free-cancellation text directly.
 */
using System;
using Core;
using HotelSources;
using Xunit;

namespace HotelBookingEngine.Tests
{
    /// <summary>
    /// The rules and error paths that the jobs rest on.
    /// </summary>
    [Collection("api")]
    public class RuleTests
    {
        private readonly ApiFixture api;
        private readonly IHotel hotel = new RateHawk();

        /// <summary>
        /// xUnit injects the one fixture shared by the "api" collection, so AuditLog reads the same
        /// log the JobTests calls write to.
        /// </summary>
        public RuleTests(ApiFixture api)
        {
            this.api = api;
        }

        [Fact]
        public void WithoutAnRhkMappingNothingIsSent()
        {
            HotelSearchRQ search = Requests.Search("NOMAP-1", "2734", 101);
            // Only an "HBD" mapping remains, so the adapter finds no RHK credentials.
            search.AgentSupplierMapping = Requests.Mapping("HBD");
            HotelSearchRS response = Requests.EmptyReply();
            hotel.Search(search, ref response);
            HotelSearchRQ price = Requests.Search("NOMAP-2", "2734", 101, "5001|bcn_mar_blau", "PRICE");
            price.AgentSupplierMapping = search.AgentSupplierMapping;

            Assert.Empty(response.HotelStays);
            // Each job returns empty: Price gives "", hotel codes give an empty list, no request
            // audit file is written, and the fixture's log records "Credentials Not Found".
            Assert.Equal("", hotel.Price(price, "5001|bcn_mar_blau"));
            Assert.Empty(new RateHawk().GetRateHawkHotelCode(search));
            Assert.False(Audit.IsExist("RateHawk/Search/RQ_NOMAP-1", "json"));
            Assert.False(Audit.IsExist("RateHawk/Rooms/RQ_NOMAP-2", "json"));
            Assert.Contains("Credentials Not Found", api.AuditLog);
        }

        [Fact]
        public void AHotelTheStaticDataDoesNotMapIsSkipped()
        {
            HotelSearchRS response = Requests.EmptyReply();
            // The request is still sent and audited with the hotel code, but no stay comes back
            // for it.
            hotel.Search(Requests.Search("UNMAPPED-1", "2734", 101, "0|bcn_port_lodge"), ref response);

            Assert.Empty(response.HotelStays);
            Assert.Contains("bcn_port_lodge", Audit.FetchHotelXml("RateHawk/Search/RQ_UNMAPPED-1", "json"));
        }

        [Fact]
        public void SupplierErrorsEndInTheErrorPathNotAThrow()
        {
            // Each supplier failure returns "" instead of throwing. The cancel uses a SupplierRef
            // that fits the booking-reference shape but was never booked.
            Assert.Equal("", hotel.Price(Requests.Search("ERR-1", "2734", 101, "0|no_such_hotel", "PRICE"), "0|no_such_hotel"));
            Assert.Equal("", hotel.Book(Requests.Book("ERR-2", "no_such_hash|0|x")));
            HotelCancelRQRS cancel = new HotelCancelRQRS { TraceId = "ERR-3", FileBookingId = "FB-ERR-3", AgentSupplierMapping = Requests.Mapping(), SupplierRef = "RHK00000000000000-1" };
            Assert.Equal("", hotel.CancelBookingRQRS(cancel));
            // The supplier's error text is kept in the audited booking reply.
            Assert.Contains("unknown book_hash", Audit.FetchHotelXml("RateHawk/Booking/RS_ERR-2", "json"));
        }

        [Theory]
        [InlineData("nomeal", "RO")]
        [InlineData("Room Only", "RO")]
        [InlineData("continental-breakfast", "BB")]
        [InlineData("half-board-dinner", "HB")]
        [InlineData("full-board", "FB")]
        [InlineData("ultra-all-inclusive", "AI")]
        [InlineData("hb", "HB")]
        [InlineData("dinner", "dinner")]
        public void SupplierMealsMapToTheMasterBoardBasis(string meal, string boardBasis)
        {
            // Supplier meal names are matched loosely to master codes. A name with no match, such
            // as "dinner", is returned unchanged and is not a master board basis.
            Assert.Equal(boardBasis, MapHotelBoardBasis.GetMappedBoardBasis(meal));
            Assert.Equal(boardBasis != "dinner", MapHotelBoardBasis.IsMasterBoardBasis(boardBasis));
        }

        [Fact]
        public void CnxPolicyIsFreeOnlyWhileTheAgentDeadlineIsAhead()
        {
            DateTime deadline = DateTime.Today.AddDays(10);

            // The deadline is 10 days ahead, so 2 days before it is 8 days from today and still
            // free. 10 days before it is today, which already counts as non-refundable.
            Assert.Equal("Free CXL until " + deadline.AddDays(-2).ToString("dd/MM/yyyy"), CancelPolicy.getCnxPolicy(deadline, 2));
            Assert.Equal("Non Refundable", CancelPolicy.getCnxPolicy(deadline, 10));
        }
    }
}
