/*
 * Drives each RateHawk job (search, price, hotel codes, book, cancel) through the IHotel adapter
 * against the RateHawkApi server from the shared fixture, checking the exact hotels, totals, board
 * bases and cancellation texts expected from its data. Several tests chain calls: booking first
 * prices a room to get its RoomTypeCode, cancelling books first to get a SupplierRef, and repeated
 * searches reuse one trace id so a meal filter narrows an earlier result.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core;
using HotelSources;
using Xunit;

namespace HotelBookingEngine.Tests
{
    /// <summary>
    /// One test a job, through the adapter as the program joins it, against the API stand-in.
    /// </summary>
    [Collection("api")]
    public class JobTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets a fresh adapter
        /// reached only through the interface.
        /// </summary>
        private readonly IHotel hotel = new RateHawk();

        /// <summary>
        /// Expected cancellation text: with check-in 30 days ahead, FreeUntil(5) names the date 25
        /// days from today in dd/MM/yyyy.
        /// </summary>
        private static string FreeUntil(int daysBeforeCheckin)
        {
            return "Free CXL until " + Requests.Checkin.AddDays(-daysBeforeCheckin).ToString("dd/MM/yyyy");
        }

        [Fact]
        public void SearchOneRegionPricesTheCityHotelsOfTheStaticData()
        {
            HotelSearchRS response = Requests.EmptyReply();
            hotel.Search(Requests.Search("REGION-1", "2734", 101), ref response);

            // Stays are sorted by hotel code so the asserts do not depend on the order the reply
            // lists them in.
            HotelStay[] stays = response.HotelStays.OrderBy(s => s.BasicPropertyInfo.HotelCode).ToArray();
            Assert.Equal(new[] { "5001|bcn_mar_blau", "5002|bcn_gothic_inn" }, stays.Select(s => s.BasicPropertyInfo.HotelCode));
            Assert.Equal(new[] { "Hotel Mar Blau", "Gothic Inn" }, stays.Select(s => s.BasicPropertyInfo.HotelName));
            // The cheapest room that holds two: 90.00 and 75.00 a night, three nights.
            Assert.Equal(new[] { 270.00m, 225.00m }, stays.Select(s => s.TotalAmount));
            // Free until 3 and 2 days before check-in, less the agent's day and one more.
            Assert.Equal(new[] { FreeUntil(5), FreeUntil(4) }, stays.Select(s => s.BasicPropertyInfo.CnxPolicy));
            // Compared as one string, so "RO" must come before "BB" here.
            Assert.Equal("RO,BB", response.Filter.Meals);
        }

        [Fact]
        public void SearchSeveralRegionsGivesTheStaysOfEach()
        {
            HotelSearchRS response = Requests.EmptyReply();
            // Two comma-separated regions with GT city id 0. The expected codes then start with
            // "0|" and the names carry the city.
            hotel.Search(Requests.Search("REGIONS-1", "2734,2998", 0), ref response);

            var stays = response.HotelStays.OrderBy(s => s.BasicPropertyInfo.HotelCode)
                .Select(s => s.BasicPropertyInfo.HotelCode + " " + s.BasicPropertyInfo.HotelName + " " + s.TotalAmount);
            Assert.Equal(new[]
            {
                "0|bcn_gothic_inn Gothic Inn Barcelona 225.00",
                "0|bcn_mar_blau Mar Blau Barcelona 270.00",
                "0|mad_hostal_retiro Hostal Retiro Madrid 144.00",
                "0|mad_plaza_suites Plaza Suites Madrid 630.00"
            }, stays);

            // Same trace id as the search above, now asking for breakfast. Mar Blau moves from
            // 270.00 to its 360.00 breakfast rate, and Hostal Retiro, expected with no breakfast
            // rate, drops out.
            HotelSearchRQ narrowed = Requests.Search("REGIONS-1", "2734,2998", 0);
            narrowed.Request.MealType = "BB";
            HotelSearchRS breakfast = Requests.EmptyReply();
            hotel.Search(narrowed, ref breakfast);

            Assert.Equal(new[] { "0|bcn_gothic_inn 225.00", "0|bcn_mar_blau 360.00", "0|mad_plaza_suites 630.00" },
                breakfast.HotelStays.OrderBy(s => s.BasicPropertyInfo.HotelCode).Select(s => s.BasicPropertyInfo.HotelCode + " " + s.TotalAmount));
            Assert.Equal("BB", breakfast.Filter.Meals);

            // Searching again under the same trace id without a meal type must give all four stays
            // back. The meals are sorted before comparing because their order is not fixed here.
            HotelSearchRS again = Requests.EmptyReply();
            hotel.Search(Requests.Search("REGIONS-1", "2734,2998", 0), ref again);

            Assert.Equal(4, again.HotelStays.Count);
            Assert.Equal(new[] { "AI", "BB", "HB", "RO" }, again.Filter.Meals.Split(',').OrderBy(m => m));

            HotelSearchRQ twoRooms = Requests.Search("REGIONS-2", "2734,2998", 0);
            // The same candidate object is added twice, giving two rooms of two guests each. Mar
            // Blau is expected at 540.00, twice the one-room 270.00, and free only until 4 days
            // before check-in instead of 5.
            twoRooms.Request.Rooms.Add(twoRooms.Request.Rooms[0]);
            HotelSearchRS both = Requests.EmptyReply();
            hotel.Search(twoRooms, ref both);

            Assert.Equal(4, both.HotelStays.Count);
            HotelStay marBlau = both.HotelStays.Single(s => s.BasicPropertyInfo.HotelCode == "0|bcn_mar_blau");
            Assert.Equal(540.00m, marBlau.TotalAmount);
            Assert.Equal(FreeUntil(4), marBlau.BasicPropertyInfo.CnxPolicy);
        }

        [Fact]
        public void SearchOneHotelWithOrWithoutItsCityHotelCode()
        {
            HotelSearchRS withCode = Requests.EmptyReply(), withoutCode = Requests.EmptyReply();
            hotel.Search(Requests.Search("HOTEL-1", "2734", 101, "5001|bcn_mar_blau"), ref withCode);
            HotelSearchRQ search = Requests.Search("HOTEL-2", "2734", 101, "5001|bcn_mar_blau");
            // With RateHawkHC cleared, HotelRef.HotelId is the only place the hotel code appears,
            // and both searches must give the same single stay.
            search.Request.HotelCity.RateHawkHC = null;
            hotel.Search(search, ref withoutCode);

            foreach (HotelSearchRS response in new[] { withCode, withoutCode })
            {
                HotelStay stay = Assert.Single(response.HotelStays);
                Assert.Equal("5001|bcn_mar_blau 270.00", stay.BasicPropertyInfo.HotelCode + " " + stay.TotalAmount);
            }
        }

        [Fact]
        public void MealTypeNarrowsTheEarlierSearch()
        {
            HotelSearchRS first = Requests.EmptyReply();
            hotel.Search(Requests.Search("MEAL-1", "2734", 101), ref first);
            Assert.Equal(2, first.HotelStays.Count);
            // Waits until the first search's reply has been audited, polling every 100 ms for at
            // most 50 tries (about five seconds), before the narrowed search reuses trace id
            // MEAL-1. If the file never appears, the loop ends and the test goes on.
            for (int i = 0; i < 50 && !Audit.IsExist("RateHawk/Search/RS_MEAL-1", "json"); i++)
                Thread.Sleep(100);

            HotelSearchRQ narrowed = Requests.Search("MEAL-1", "2734", 101);
            narrowed.Request.MealType = "BB";
            HotelSearchRS response = Requests.EmptyReply();
            hotel.Search(narrowed, ref response);

            // Mar Blau's cheapest rate is room only; its cheapest with breakfast stays.
            Assert.Equal(new[] { "5001|bcn_mar_blau 360.00", "5002|bcn_gothic_inn 225.00" },
                response.HotelStays.OrderBy(s => s.BasicPropertyInfo.HotelCode).Select(s => s.BasicPropertyInfo.HotelCode + " " + s.TotalAmount));
            Assert.Equal("BB", response.Filter.Meals);
        }

        private HotelRoomRS PriceMarBlau(string traceId)
        {
            // The hotel id goes both into the request and as the separate argument. The echo token
            // "PRICE" marks this as a pricing request.
            return Requests.Read<HotelRoomRS>(hotel.Price(Requests.Search(traceId, "2734", 101, "5001|bcn_mar_blau", "PRICE"), "5001|bcn_mar_blau"));
        }

        [Fact]
        public void PriceListsTheHotelRoomsWithTheirCancelPolicies()
        {
            HotelRoomRS rooms = PriceMarBlau("PRICE-1");

            Assert.Equal("Hotel Mar Blau", rooms.HotelName);
            Assert.Equal("Barcelona", rooms.CityName);
            Assert.Equal(new[] { "Standard Double 270.00 Room Only", "Superior Double 360.00 Bed & Breakfast", "Family Room 540.00 half-board" },
                rooms.RoomTypes.Select(r => r.RoomType + " " + r.TotalPrice + " " + r.BoardBasis));
            // This code is what Book later receives, so pricing must come before booking.
            Assert.StartsWith("bcn_mar_blau~0~", rooms.RoomTypes[0].RoomTypeCode);

            RoomsType refundable = rooms.RoomTypes[0];
            Assert.False(refundable.NonRefundable);
            Assert.Equal(FreeUntil(5), refundable.CnxPolicy);
            CancelPenaltyType penalty = Assert.Single(refundable.CancelPolicies.CancelPenalties);
            Assert.Equal(270.00m, penalty.AmountPercent.Amount);
            // The one penalty is the full 270.00 stay, charged from 4 days before check-in up to
            // check-in, while the policy text says free until 5 days before.
            Assert.Equal(Requests.Checkin.AddDays(-4), penalty.Start);
            Assert.Equal(Requests.Checkin, penalty.End);

            // The third room, half-board at 540.00, is the non-refundable one, and its single
            // penalty is the whole price.
            RoomsType nonRefundable = rooms.RoomTypes[2];
            Assert.True(nonRefundable.NonRefundable);
            Assert.Equal("Non Refundable", nonRefundable.CnxPolicy);
            Assert.Equal(540.00m, Assert.Single(nonRefundable.CancelPolicies.CancelPenalties).AmountPercent.Amount);
        }

        [Fact]
        public void HotelCodesListTheRegionHotels()
        {
            // The codes are compared in the order returned, not sorted.
            Assert.Equal(new[] { "mad_plaza_suites", "mad_hostal_retiro" }, new RateHawk().GetRateHawkHotelCode(Requests.Search("CODES-1", "2998", 102)));
        }

        private HotelBookRS BookRoom(string traceId, int room)
        {
            // Pricing and booking share one trace id, and room is an index into the priced list,
            // e.g. 0 for the refundable room and 2 for the non-refundable one.
            HotelRoomRS rooms = PriceMarBlau(traceId);
            return Requests.Read<HotelBookRS>(hotel.Book(Requests.Book(traceId, rooms.RoomTypes[room].RoomTypeCode)));
        }

        [Fact]
        public async Task BookReservesThePricedRoom()
        {
            // Another agent's request, while the booking waits to ask for the order's status, leaves the booking's account as it was.
            Task<HotelBookRS> booked = Task.Run(() => BookRoom("BOOK-1", 0));
            // The delay makes the other agent's search land while the booking is still running on
            // the thread pool.
            await Task.Delay(3000);
            HotelSearchRQ other = Requests.Search("BOOK-OTHER", "2734", 101);
            other.AgentSupplierMapping[0].UserName = "other-agent";
            HotelSearchRS response = Requests.EmptyReply();
            new RateHawk().Search(other, ref response);
            HotelBookRS booking = await booked;

            Assert.Equal("Success", booking.Status);
            Assert.Equal("FB-BOOK-1", booking.FileBookingId);
            // SupplierRef is expected as "RHK", 14 digits, a hyphen and a number.
            Assert.Matches(@"^RHK\d{14}-\d+$", booking.SupplierRef);
        }

        [Fact]
        public void CancelChargesThePenaltyThatAppliesToday()
        {
            // Room 2 is non-refundable, so cancelling it today must charge the whole 540.00.
            HotelBookRS booking = BookRoom("CANCEL-1", 2);

            HotelCancelRQRS cancel = new HotelCancelRQRS { TraceId = "CANCEL-1", FileBookingId = booking.FileBookingId, AgentSupplierMapping = Requests.Mapping(), SupplierRef = booking.SupplierRef };
            HotelCancelRQRS result = Requests.Read<HotelCancelRQRS>(hotel.CancelBookingRQRS(cancel));

            Assert.Equal("Confirmed", result.CancelStatus);
            Assert.Equal(540.00m, result.CancellationCharge);
        }
    }
}
