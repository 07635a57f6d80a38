/*
 * Connects one hotel supplier's JSON HTTP API to the booking engine's IHotel contract, covering
 * hotel search, room pricing, booking and cancellation. Each public entry point first loads
 * credentials through getCredentials, builds a hand-assembled JSON request, sends it through
 * GetSupplierRS or httpPost, and maps the reply into engine types, writing requests, replies and
 * errors to Audit under the current traceid. Search sends rate requests for batches of hotel codes
 * in parallel and parses them with GetSearchRS or GetSearchRS_V3; a repeat search carrying a meal
 * filter replays the saved reply through Search_Filter instead. Price builds rooms and
 * cancellation penalties in GetRoomRS, and Book reserves and then polls the order status. The
 * instance fields _searchRequest and traceid are set by each entry point and read by the helpers,
 * so they must be set before any helper runs.
 */
using System;
using System.Collections.Generic;
using HotelBookingEngine;
using System.Text;
using Core;
using System.Data;
using System.Web.Script.Serialization;
using System.Configuration;
using System.Data.SqlClient;
using System.Net;
using System.IO;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace HotelSources
{
    /// <summary>
    /// Implements IHotel for one supplier; the engine calls Search, Price, Book and
    /// CancelBookingRQRS, and each call overwrites the per-request fields below before using them.
    /// </summary>
    public class RateHawk : IHotel
    {
        /// <summary>
        /// Set by Search and Price and read by GetSearchRQ, GetSearchRS, GetSearchRS_V3 and
        /// GetRoomRS; GetSearchRQ and Search also write into it (nationality and batch hotel
        /// codes), so the caller's request object is changed.
        /// </summary>
        private HotelSearchRQ _searchRequest;
        /// <summary>
        /// Filled through a ref argument by getCredentials and joined as "user:password" into the
        /// Basic Authorization header of every supplier call.
        /// </summary>
        public string _userName = string.Empty;
        public string _password = string.Empty;
        [ThreadStatic]
        public static string HotelActionURL = ConfigurationManager.AppSettings["RateHawkApiUrl"] + "v2/";
        /// <summary>
        /// Key for every audit file name and log entry; set from the incoming request at the start
        /// of Search, Price, Book and CancelBookingRQRS.
        /// </summary>
        private string traceid = string.Empty;
        /// <summary>
        /// Replaced on each GetSearchRS_V3 call with the country-wide temporary hotel list that
        /// supplies names for hotels missing from the city static data.
        /// </summary>
        DataSet TempHotelList = new DataSet();
        #region IHotel implementation
        /// <summary>
        /// Fills response.HotelStays from the supplier, either by live calls or by replaying a
        /// saved reply; every failure is logged and swallowed, so the caller only ever sees fewer
        /// stays, never an exception.
        /// </summary>
        public void Search(HotelSearchRQ pSearchRequest, ref HotelSearchRS response)
        {
            try
            {
                // Without credentials nothing is requested; "Credentials Not Found" is logged and
                // response is left as received.
                if (getCredentials(pSearchRequest.AgentSupplierMapping))
                {
                    string SearchUrl = string.Empty;
                    int SupplierCount = 0, ParseCount = 0;
                    _searchRequest = pSearchRequest;
                    traceid = _searchRequest.TraceId;
                    // A live query runs when there is no meal filter and no saved reply for this
                    // trace, or when a specific hotel is requested. Example: a first search with
                    // empty MealType queries and saves RS_traceid; a later search on the same
                    // trace with MealType set and no HotelRef takes the else branch and filters
                    // the saved reply. A meal filter always takes the replay path unless HotelRef
                    // is set.
                    if ((string.IsNullOrEmpty(_searchRequest.Request.MealType) && !Audit.IsExist("RateHawk/Search/RS_" + traceid, "json")) || _searchRequest.Request.HotelRef != null)
                    {
                        try
                        {
                            // Collect the raw request and reply text of every batch, each followed
                            // by a comma, for the combined audit files written once all regions
                            // finish.
                            StringBuilder ObjResponse = new StringBuilder();
                            StringBuilder ObjRequest = new StringBuilder();
                            
                            // The multi-region results go into a separate response that is merged
                            // at the end; its Filter is the same object as response.Filter, so
                            // meal names added during parsing show up on the caller's filter.
                            HotelSearchRS response_multi     = new HotelSearchRS();
                            response_multi.HotelStays        = new List<HotelStay>();
                            response_multi.Filter            = response.Filter;
                            // A comma in the region code means several regions; each is searched
                            // separately and parsed with GetSearchRS rather than GetSearchRS_V3.
                            if (pSearchRequest.Request.HotelCity.RateHawkCode.Contains(","))
                            {
                                // Regions run in parallel; GetHotelIdByDestCodeRQ returns each
                                // region's hotel ids as comma-separated groups joined by '^', and
                                // each group becomes one rate request.
                                Parallel.ForEach(pSearchRequest.Request.HotelCity.RateHawkCode.Split(','), CityCode =>
                                {
                                    var hotellistRQ = GetHotelIdByDestCodeRQ(CityCode);
                                    Parallel.ForEach(hotellistRQ.Split('^'), HotelCode =>
                                    {
                                        string searchRQ = GetSearchRQ(HotelCode, CityCode), searchRS = string.Empty;
                                        // The batches run on different threads, so the
                                        // StringBuilders, response_multi.HotelStays and the two
                                        // counters are only touched inside the lock on
                                        // ObjResponse; parsing is therefore serialized even though
                                        // the HTTP calls are not.
                                        if (GetSupplierRS(searchRQ, "hotel/rates?data=", ref searchRS))
                                            lock (ObjResponse)
                                            {
                                                ObjRequest.Append(searchRQ + ",");
                                                ObjResponse.Append(searchRS + ",");
                                                GetSearchRS(searchRS, ref response_multi, ref SupplierCount, ref ParseCount);
                                            }
                                        else
                                        {
                                            // A failed batch is saved under its own file name,
                                            // using the first hotel code of the batch to tell
                                            // batches apart.
                                            Audit.SaveXml("RateHawk/Search/RQ_" + HotelCode.Split(',')[0] + "_" + traceid, searchRQ, "json");
                                            Audit.SaveXml("RateHawk/Search/RS_" + HotelCode.Split(',')[0] + "_" + traceid, searchRS, "json");
                                            Audit.Add(traceid, EventType.SearchRQ.ToString(), "supplier interation failed", string.Empty, "RateHawk", false, searchRQ, searchRS);
                                        }
                                    });
                                });
                                // The merged files and the success entry are written only if at
                                // least one stay was parsed; when every batch fails, only the
                                // per-batch failure files exist.
                                if (response_multi != null && response_multi.HotelStays != null && response_multi.HotelStays.Count > 0)
                                {
                                    // Concat requires response.HotelStays to be non-null on entry;
                                    // the multi-region stays are appended after any stays already
                                    // present.
                                    response.HotelStays = response.HotelStays.Concat(response_multi.HotelStays).ToList();
                                    // The joined fragments are wrapped in HotelRequests and
                                    // HotelResults arrays; the leading {"HotelResults" text is
                                    // what Search_Filter checks to send a replay to GetSearchRS.
                                    Audit.SaveXml("RateHawk/Search/RQ_" + traceid, "{\"HotelRequests\":[" + ObjRequest.ToString() + "]}", "json");
                                    Audit.SaveXml("RateHawk/Search/RS_" + traceid, "{\"HotelResults\":[" + ObjResponse.ToString() + "]}", "json");
                                    Audit.Add(traceid, EventType.SearchRQ.ToString(), "successfull supplier interation", string.Empty, "RateHawk", true, SearchUrl, "---", SupplierCount, ParseCount);
                                }

                            }
                            else
                            {
                                
                                // Single-region path: collect the supplier hotel codes first, then
                                // send them in batches of 300 through httpPost and parse
                                // everything at once with GetSearchRS_V3.
                                string searchRQ = string.Empty;
                                List<string> rateHawkHotelCodes = null ;
                                // For this one city id, only the first 1500 mapped hotel codes are
                                // searched; every other city uses all of its mapped codes.
                                if (pSearchRequest.Request.HotelCity.GTCityId == 47113)
                                {
                                    rateHawkHotelCodes = HotelStaticData.GetHotelId("RateHawk", _searchRequest.Request.HotelCity.GTCityId).Take(1500).ToList();
                                }
                                else
                                {
                                    // In effect this tests only HotelRef == null, because the
                                    // null-conditional read returns null whenever HotelRef is
                                    // null; a city-wide search then takes every code mapped to the
                                    // city.
                                    if (_searchRequest.Request.HotelRef == null && string.IsNullOrEmpty(_searchRequest.Request.HotelRef?.HotelId))
                                        rateHawkHotelCodes = HotelStaticData.GetHotelId("RateHawk", _searchRequest.Request.HotelCity.GTCityId).ToList();
                                    else
                                    {
                                        // For a single-hotel search the code comes from the city's
                                        // RateHawkHC if present, otherwise from the last '|'
                                        // segment of HotelRef.HotelId; for example "123|abc" gives
                                        // "abc".
                                        if (!string.IsNullOrEmpty(_searchRequest.Request.HotelCity.RateHawkHC))
                                        {
                                            // rateHawkHotelCodes is still null at this point, so
                                            // this always creates a fresh list.
                                            rateHawkHotelCodes = rateHawkHotelCodes == null ? new List<string>() : rateHawkHotelCodes;
                                            rateHawkHotelCodes.Add(_searchRequest.Request.HotelCity.RateHawkHC);
                                        }
                                        else
                                            rateHawkHotelCodes = new List<string> { _searchRequest.Request.HotelRef.HotelId.Split('|').Last() };
                                    }
                                }
                                List<Task> tasks = new List<Task>();
                                List<Hotel> _hotels = new List<Hotel>();
                                int j = 0;
                                StringBuilder sbsearchRQ = new StringBuilder();
                                sbsearchRQ.Append("[");
                                // Dividing by 300.00 makes the division floating-point so Ceiling
                                // rounds up: 1500 codes give 5 batches, 301 give 2, and an empty
                                // list gives none, leaving the audit array as "[]".
                                for (int i=0; i < Math.Ceiling((rateHawkHotelCodes.Count) / 300.00); i++)
                                {
                                    var hotelCodesBatch = rateHawkHotelCodes.Skip(j).Take(300).ToList();
                                    // GetSearchRQ reads the hotel codes from RateHawkHC, so each
                                    // batch is written into the shared request before it is built;
                                    // after the loop that field holds the last batch.
                                    _searchRequest.Request.HotelCity.RateHawkHC = string.Join(",", hotelCodesBatch);
                                    // The request is built on this thread before the task starts,
                                    // and _searchRQ is declared inside the loop body, so each task
                                    // captures its own batch text rather than a later one.
                                    string _searchRQ = GetSearchRQ();
                                    sbsearchRQ.Append(_searchRQ);
                                    sbsearchRQ.Append(",");
                                    // httpPost returns the reply body, or serialized error text,
                                    // rather than a bool, so a task's result can be inspected
                                    // without shared ref variables.
                                    tasks.Add(Task.Factory.StartNew(() => httpPost(_searchRQ, "hotel/rates?data=")));
                                    j = j + 300;
                                }
                                // Drop the comma left after the last batch so the audit array
                                // closes cleanly; with no batches the last character is '[' and
                                // nothing is removed.
                                if (sbsearchRQ[sbsearchRQ.Length -1] == ',')
                                    sbsearchRQ.Remove(sbsearchRQ.Length - 1, 1);
                                sbsearchRQ.Append("]");

                                // Task.Factory.StartNew with a lambda that returns a string yields
                                // Task<string>, so this cast succeeds for every task in the list.
                                var faresTasks = tasks.Cast<Task<string>>().ToArray();
                                var localHotels = new List<Hotel>();
                                // Waits at most 15 seconds in total; batches still running after
                                // that are skipped by CollectHotels and their hotels are missing
                                // from this search.
                                Task.WaitAll(faresTasks, TimeSpan.FromSeconds(15));
                                CollectHotels(faresTasks, localHotels);
                                _hotels.AddRange(localHotels);
                                // The audit writes run in the background so the search does not
                                // wait on them; the RS file holds the plain List<Hotel> JSON that
                                // Search_Filter later deserializes for the V3 path.
                                Task.Run(() =>
                                {
                                    Audit.SaveXml("RateHawk/Search/RQ_" + traceid, sbsearchRQ.ToString(), "json");
                                    Audit.SaveXml("RateHawk/Search/RS_" + traceid, JsonConvert.SerializeObject(_hotels), "json");
                                });
                                tasks.Clear();
                                // The counters passed here only feed the parsing; in this path no
                                // success entry is written to Audit after parsing.
                                GetSearchRS_V3(_hotels, ref response, ref SupplierCount, ref ParseCount);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception in either live path is logged here, and the stays
                            // added before it stay in response.
                            Audit.Add(traceid, EventType.SearchRQ.ToString(), "error while generating search request: Exception - " + ex.Message, ex.ToString(), "RateHawk", false, "", "");
                        }
                    }
                    else
                        Search_Filter(ref response);
                }
                else
                    Audit.Add(traceid, EventType.SearchRQ.ToString(), "Credentials Not Found", "", "RateHawk", false, "", "");
            }
            catch (Exception ex)
            {
                Audit.Add(traceid, EventType.SearchRQ.ToString(), ex.Message, ex.ToString(), "RateHawk", false, "", "");
            }
        }

        /// <summary>
        /// Gathers hotels from the batch tasks that finished in time; failed, unfinished or
        /// unparsable batches are skipped one by one, so one bad batch does not drop the others.
        /// </summary>
        private void CollectHotels(Task<string>[] tasks, List<Hotel> hotelList)
        {
            foreach (var task in tasks)
            {
                // IsCompleted is also true for faulted and cancelled tasks; the RanToCompletion
                // check ensures that reading Result neither blocks nor rethrows.
                if (task.IsCompleted && task.Status == TaskStatus.RanToCompletion)
                {
                    var result = task.Result;
                    // httpPost signals failure through serialized error text, which this check
                    // recognises by "<ErrorRS"; empty replies are skipped as well.
                    if (string.IsNullOrWhiteSpace(result) || result.Contains("<ErrorRS")) { continue;}
                    try
                    {
                        // A reply without a result or hotels list adds nothing; a reply that fails
                        // to parse is logged with its raw text and skipped.
                        var resultroot  = JsonConvert.DeserializeObject<HotelList>(result);
                        if(resultroot?.result?.hotels != null)
                            hotelList.AddRange(resultroot.result.hotels);
                    }
                    catch(Exception ex)
                    {
                        Audit.Add(traceid, EventType.SearchRQ.ToString(), "exception while parsing rates response: Exception - " + ex.Message, ex.ToString(), "RateHawk", false, "", result);
                    }
                }
            }
        }

        /// <summary>
        /// Replays the search reply saved under the current traceid, applying the request's meal
        /// filter while parsing; it depends on Search having set traceid and _searchRequest first.
        /// </summary>
        public void Search_Filter(ref HotelSearchRS response)
        {
            try
            {
                string searchRS = string.Empty;
                try
                {
                    int SupplierCount = 0, ParseCount = 0;
                    searchRS = Audit.FetchHotelXml("RateHawk/Search/RS_" + traceid, "json");

                    // The saved file comes in two shapes: the multi-region path wraps replies in
                    // {"HotelResults":[...]} and goes to GetSearchRS, while the single-region path
                    // saved a bare hotel list that goes to GetSearchRS_V3.
                    if (searchRS.StartsWith("{\"HotelResults\""))
                        GetSearchRS(searchRS, ref response, ref SupplierCount, ref ParseCount);
                    else
                    {
                        List<Hotel> hotels = JsonConvert.DeserializeObject<List<Hotel>>(searchRS);
                        GetSearchRS_V3(hotels, ref response, ref SupplierCount, ref ParseCount);
                    }
                  
                }
                catch (Exception ex)
                {
                    Audit.Add(traceid, EventType.SearchRQ.ToString(), "exception while applying mealtype filter: Exception- " + ex.Message, ex.ToString(), "RateHawk", false, Common.Serialize(_searchRequest), "");
                }
            }
            catch (Exception ex)
            {
                Audit.Add(traceid, EventType.SearchRQ.ToString(), ex.Message, ex.ToString(), "RateHawk", false, "", "");
            }
        }

        /// <summary>
        /// Returns the region's supplier hotel ids, at most 1000, as comma-separated groups joined
        /// by '^'; on a failed call or any exception it returns the text "No HotelId Found!"
        /// instead.
        /// </summary>
        private string GetHotelIdByDestCodeRQ(string CityCode = "")
        {
            // The region query travels in the URL's data parameter; the CityCode argument is used
            // only when the region code holds several comma-separated regions, otherwise the whole
            // code is sent.
            string SearchUrl = "region/hotel/list?data={\"region_id\":" + (_searchRequest.Request.HotelCity.RateHawkCode.Contains(",") ? CityCode : _searchRequest.Request.HotelCity.RateHawkCode) + ",\"format\":\"json\"}";
            string HotelList = string.Empty;
            try
            {
                // HotelList is still empty here, so the POST body is empty, and the same variable
                // receives the reply.
                if (GetSupplierRS(HotelList, SearchUrl, ref HotelList))
                {
                    JavaScriptSerializer _javaSerializer = new JavaScriptSerializer();
                    HotelLists _HotelList = _javaSerializer.Deserialize<HotelLists>(HotelList);
                    // When the reply has no result, HotelList still holds the raw reply text, and
                    // that text is what gets returned.
                    if (_HotelList.result != null)
                    {
                        HotelList = string.Empty;
                        int HotelLimit = 0;
                        // Grouping trace: ids 0 to 298 form the first group (299 ids); id 299
                        // starts a new group after '^' and resets the count, so later groups hold
                        // 300 ids. With 1000 ids the groups are 0-298, 299-598, 599-898 and
                        // 899-999.
                        for (int i = 0; i < _HotelList.result.ids.Count; i++)
                        {
                            if (i == 1000)
                            {
                                break;
                            }
                            if (HotelLimit < 299)
                            {
                                HotelList = HotelList + (string.IsNullOrEmpty(HotelList) ? "" : ",") + _HotelList.result.ids[i];
                                HotelLimit++;
                            }
                            else
                            {
                                HotelList = HotelList + '^' + _HotelList.result.ids[i];
                                HotelLimit = 0;
                            }
                        }
                    }
                    return HotelList;
                }
                else
                {
                    return "No HotelId Found!";
                }
            }
            catch
            {
                return "No HotelId Found!";
            }
        }

        /// <summary>
        /// Returns the room list for one hotel as serialized HotelRoomRS, or an empty string. Each
        /// supplier code in HotelId is tried in turn until one is fetched and parsed.
        /// </summary>
        public string Price(HotelSearchRQ pSearchRequest, string HotelId)
        {
            string returnRS = string.Empty;
            if (getCredentials(pSearchRequest.AgentSupplierMapping))
            {
                string _searchRQ = string.Empty;

                string _searchRS = string.Empty;
                _searchRequest = pSearchRequest;
                traceid = _searchRequest.TraceId;             
                // HotelId looks like "gtId|code1,code2"; with exactly two '|' parts the second
                // part is the code list, otherwise the whole value is split on commas. Example:
                // "0|abc,def" tries "abc" and then "def".
                string[] ArrayHotelId = HotelId.Split('|');
                string hotelIds = ArrayHotelId.Length == 2 ? ArrayHotelId[1] : HotelId;
                string[] hotelId = hotelIds.Split(',');            
                foreach (string HCode in hotelId)
                {
                    try
                    {
                        // In PRICE mode GetSearchRQ puts the hotel code and "?data=" in front of
                        // the JSON, and GetSupplierRS appends that whole text to the hotelpage/
                        // URL as a GET request.
                        _searchRQ = GetSearchRQ(string.Empty, string.Empty, HCode);
                        Audit.SaveXml("RateHawk/Rooms/RQ_" + traceid, _searchRQ, "json");
                    }
                    catch (Exception ex)
                    {
                        Audit.Add(traceid, EventType.Booking.ToString(), "error while generating search request: Exception - " + ex.Message, ex.ToString(), "RateHawk", false, "", "");
                    }
                    if (GetSupplierRS(_searchRQ, "hotelpage/", ref _searchRS))
                    {
                        try
                        {
                            // Wrapped in a HotelResults array because GetRoomRS walks
                            // json["HotelResults"], the same shape the search path saves.
                            _searchRS = "{\"HotelResults\":[" + _searchRS + "]}";
                            Audit.SaveXml("RateHawk/Rooms/RS_" + traceid, _searchRS, "json");
                            returnRS = GetRoomRS(_searchRS, HCode);                        
                            Audit.SaveXml("Rooms/ParseRS_" + traceid + "_" + HotelSource.RateHawk.ToString(), returnRS, "");
                            Audit.Add(traceid, EventType.Booking.ToString(), "successfull supplier interation", string.Empty, "RateHawk", true, _searchRQ, _searchRS);
                        }
                        catch (Exception ex)
                        {
                            Audit.Add(traceid, EventType.Booking.ToString(), "exception while parsing response: Exception - " + ex.Message, ex.ToString(), "RateHawk", false, _searchRQ, "");
                            // An exception while saving or parsing moves on to the next code; a
                            // GetRoomRS call that returns normally ends the loop at the break,
                            // even if it returned its own serialized error text.
                            continue;
                        }
                        break;
                    }
                    else
                        Audit.Add(traceid, EventType.Booking.ToString(), "exception while supplier interation", string.Empty, "RateHawk", false, _searchRQ, _searchRS);

                }
            }
            else
                Audit.Add(traceid, EventType.Booking.ToString(), "Credentials Not Found", string.Empty, "RateHawk", false, "", "");
            return returnRS;
        }


        /// <summary>
        /// Returns every supplier hotel id for the request's region, or an empty list when
        /// credentials are missing or the call fails; deserialization errors are not caught here.
        /// </summary>
        public List<string> GetRateHawkHotelCode(HotelSearchRQ rq)
        {

            if (getCredentials(rq.AgentSupplierMapping))
            {
                StringBuilder tRQ = new StringBuilder();
                tRQ.Append("{");
                // The region code is inserted unquoted, so the JSON stays valid only while the
                // code is numeric.
                tRQ.Append("\"region_id\":" + rq.Request.HotelCity.RateHawkCode + ",");
                tRQ.Append("\"format\": \"json\"");
                tRQ.Append("}");
                string tRS = string.Empty;
                string action = "region/hotel/list?data=";
                if (GetSupplierRS(tRQ.ToString(), action, ref tRS))
                {
                    var result = JsonConvert.DeserializeObject<Rootobject>(tRS);
                    return result.result.ids;
                }
            }
            return new List<string>();
        }

        /// <summary>
        /// Builds the JSON body for rate and hotel page requests from _searchRequest. Hotels are
        /// chosen by, in order: price mode (hotel code as a URL prefix), explicit codes from
        /// RateHawkHC or Code (an ids array), or a region_id. Before building, it overwrites
        /// ClientNationality with "GB", so residency is always "gb".
        /// </summary>
        private string GetSearchRQ(string Code = "", string CityCode = "", string HotelId = "")
        {
            _searchRequest.GeneralInfo.ClientNationality = "GB";
            Request request = _searchRequest.Request;
            StringBuilder searchRQ = new StringBuilder();
            string combinedId = string.Empty;

            // Price mode applies only when a hotel is referenced and EchoToken is "PRICE" in any
            // case; combinedId stays empty, so the JSON that follows carries neither ids nor
            // region_id.
            if (_searchRequest.Request.HotelRef != null && !string.IsNullOrEmpty(_searchRequest.Request.HotelRef.HotelId) && _searchRequest.EchoToken.ToUpper() == "PRICE")
                searchRQ.Append(HotelId + "?data=");
            else
            {
                // Codes come from Code when RateHawkHC is empty; otherwise the empty entries of
                // RateHawkHC are dropped, so "a,,b" becomes "a,b".
                if (string.IsNullOrEmpty(request.HotelCity.RateHawkHC))
                    combinedId = Code;
                else
                {
                    for (int i = 0; i < request.HotelCity.RateHawkHC.Split(',').Length; i++)
                    {
                        if (!string.IsNullOrEmpty(request.HotelCity.RateHawkHC.Split(',')[i]))
                            combinedId = combinedId + (string.IsNullOrEmpty(combinedId) ? "" : ",") + request.HotelCity.RateHawkHC.Split(',')[i];
                    }
                }
            }
            searchRQ.Append("{");
            // With codes, each is quoted into an ids array: "a,b" becomes "ids":["a","b"]. Without
            // codes, and outside price mode, a region_id is sent instead, using CityCode when the
            // region code holds several regions.
            if (!string.IsNullOrEmpty(request.HotelCity.RateHawkHC) || !string.IsNullOrEmpty(Code))
            {
                if (!string.IsNullOrEmpty(combinedId))
                {
                    searchRQ.Append("\"ids\":[");
                    var result = string.Join(",", combinedId.Split(',').Select(x => "\"" + x + "\""));
                    searchRQ.Append(result);
                    searchRQ.Append("],");
                }
            }
            else
            {
                if (_searchRequest.EchoToken.ToUpper() != "PRICE")
                    searchRQ.Append("\"region_id\":\"" + (request.HotelCity.RateHawkCode.Contains(',') ? CityCode : request.HotelCity.RateHawkCode) + "\",");
            }
            // Dates are formatted as yyyy-MM-dd with the custom format string.
            searchRQ.Append("\"checkin\": \"" + request.StayDateRange.Start.ToString("yyyy-MM-dd") + "\",");
            searchRQ.Append("\"checkout\": \"" + request.StayDateRange.End.ToString("yyyy-MM-dd") + "\",");
            searchRQ.Append("\"guests\": [");
            int count = 1;
            foreach (RoomStayCandidatesType R in request.Rooms)
            {
                searchRQ.Append("{");
                // Adults come from the guest count with PaxCode "10"; First() throws when a room
                // has none, which the callers' catch blocks log.
                searchRQ.Append("\"adults\": " + R.GuestCounts.Where(a => a.PaxCode == "10").First().Count);
                // Only the first PaxCode "8" entry is used, and its Age value is written as-is
                // between the array brackets.
                GuestCountType child = R.GuestCounts.Where(x => x.PaxCode == "8").FirstOrDefault();
                if (child != null)
                {
                    searchRQ.Append(",\"children\": [");
                    searchRQ.Append(child.Age);
                    searchRQ.Append("]");
                }
                // Rooms are separated by commas with none after the last; count is compared with
                // the total number of rooms.
                searchRQ.Append(count < request.Rooms.Count() ? "}," : "}");
                count++;
            }
            searchRQ.Append("],");
            searchRQ.Append("\"lang\": \"en\",");
            searchRQ.Append("\"format\": \"json\",");
            searchRQ.Append("\"timeout\": 10,");
            searchRQ.Append("\"currency\":\"" + _searchRequest.GeneralInfo.RequestedCurrency + "\",");
            searchRQ.Append("\"residency\":\"" + _searchRequest.GeneralInfo.ClientNationality.ToLower() + "\"");               
            searchRQ.Append("}");
            return searchRQ.ToString();
        }

        /// <summary>
        /// Parses search replies wrapped as {"HotelResults":[...]}, adds one HotelStay per hotel
        /// priced at its cheapest rate that passes the meal filter, and saves the codes of hotels
        /// with no known name to a HotelCode_ audit file. Errors are logged and stop parsing,
        /// keeping the stays added so far.
        /// </summary>
        private void GetSearchRS(string searchRS, ref HotelSearchRS response, ref int SupplierCount, ref int ParseCount)
        {
            try
            {
                StringBuilder sbHotelCodesFilter = new StringBuilder();
                sbHotelCodesFilter.Append("{");
                sbHotelCodesFilter.Append("\"Hotels\": [");

                DataSet dtHotel = new DataSet();
                // A single raw reply is wrapped so that one reply and the combined saved file both
                // deserialize as Root.
                if (!searchRS.StartsWith("{\"HotelResults\""))
                    searchRS = "{\"HotelResults\":[" + searchRS + "]}";
                Root searchResult = JsonConvert.DeserializeObject<Root>(searchRS);
                // City static data is loaded once and stored on the request, where GetSearchRS_V3
                // and later calls reuse it.
                if (_searchRequest.dsHotelData == null)
                {
                    HotelStaticData htlSData = new HotelStaticData();
                    htlSData.GTCityId = _searchRequest.Request.HotelCity.GTCityId;
                    _searchRequest.dsHotelData = htlSData.GetHotelDetailCityWise();
                }
                foreach (var result in searchResult.HotelResults)
                {
                    foreach (var hotels in result.result.hotels)
                    {
                        SupplierCount = SupplierCount + 1;
                        HotelStay _HotelStay = new HotelStay();
                        _HotelStay.SourceId = (int)HotelSource.RateHawk;
                        _HotelStay.BasicPropertyInfo = new BasicPropertyInfoType();
                        _HotelStay.BasicPropertyInfo.HotelCode = hotels.id;


                        // HotelName is never set before this point, so every hotel goes through
                        // the temporary-list lookup below.
                        if (string.IsNullOrEmpty(_HotelStay.BasicPropertyInfo.HotelName))
                        {
                            // The temporary hotel list for the country is loaded on the first
                            // hotel and reused for the rest of this call.
                            if (dtHotel == null || dtHotel.Tables.Count == 0 || dtHotel.Tables[0].Rows.Count == 0)
                            {
                                HotelStaticData htlStatic = new HotelStaticData();
                                htlStatic.HotelSource = HotelSource.RateHawk;
                                htlStatic.CountryCode = _searchRequest.Request.HotelCity.CountryCode;
                                dtHotel = htlStatic.GetTempHotelList();
                            }
                            try
                            {
                                // DataTable.Select takes a filter expression, so the hotel id is
                                // quoted into it; FirstOrDefault gives null when nothing matches.
                                DataRow drHotel = dtHotel.Tables[0].Select("HotelCode='" + hotels.id + "'").FirstOrDefault();
                                if (drHotel != null)
                                {
                                    _HotelStay.BasicPropertyInfo.HotelName = Convert.ToString(drHotel["HotelName"]);
                                    if (drHotel["StarRating"] != DBNull.Value)
                                    {
                                        _HotelStay.BasicPropertyInfo.StarRating = Convert.ToString(drHotel["StarRating"]);
                                    }
                                    if (drHotel["Address"] != DBNull.Value)
                                    {
                                        _HotelStay.BasicPropertyInfo.Address = new AddressType();
                                        _HotelStay.BasicPropertyInfo.Address.AddressLines = new string[1];
                                        _HotelStay.BasicPropertyInfo.Address.AddressLines[0] = Convert.ToString(drHotel["Address"]);
                                    }
                                    if (drHotel["Description"] != DBNull.Value)
                                    {
                                        _HotelStay.BasicPropertyInfo.HotelDescription = Convert.ToString(drHotel["Description"]);
                                    }
                                    if (drHotel["PropertyType"] != DBNull.Value)
                                    {
                                        _HotelStay.BasicPropertyInfo.PropertyType = Convert.ToString(drHotel["PropertyType"]);
                                    }
                                    if (drHotel["Latitude"] != DBNull.Value)
                                    {
                                        _HotelStay.BasicPropertyInfo.Latitude = Convert.ToString(drHotel["Latitude"]);
                                    }
                                    if (drHotel["Longitude"] != DBNull.Value)
                                    {
                                        _HotelStay.BasicPropertyInfo.Longitude = Convert.ToString(drHotel["Longitude"]);
                                    }
                                    if (drHotel["HotelPicture"] != DBNull.Value)
                                    {
                                        _HotelStay.BasicPropertyInfo.HotelPictures = Convert.ToString(drHotel["HotelPicture"]);
                                    }
                                }

                            }
                            catch (Exception ex)
                            {
                                Audit.Add(_searchRequest.TraceId, "GetSearchRS", ex.Message, ex.ToString(), "RateHawk", false, "", "");
                            }
                            // The "0|" prefix marks a hotel with no engine hotel id; GetRoomRS
                            // checks the first '|' segment against "0" before loading data by that
                            // id.
                            _HotelStay.BasicPropertyInfo.HotelCode = "0|" + hotels.id;
                            // Hotels still without a name are listed for the HotelCode_ audit file
                            // and left out of the response.
                            if (string.IsNullOrEmpty(_HotelStay.BasicPropertyInfo.HotelName))
                            {
                                sbHotelCodesFilter.Append("{");
                                sbHotelCodesFilter.Append("\"HotelCode\": \"" + hotels.id + "\"");
                                sbHotelCodesFilter.Append("},");
                                continue;
                            }
                        }
                        string ratePrice = string.Empty, BoardBasis = string.Empty;
                        decimal Amount = 0;
                        // One cancellation deadline per requested room; the loop below gives them
                        // all the same value, so Min() returns that value.
                        DateTime[] AmenitiesDeadLine = new DateTime[_searchRequest.Request.Rooms.Count()];
                        foreach (var rateDet in hotels.rates)
                        {
                            // "nomeal" is renamed to "Room Only" before board-basis mapping, so
                            // every rate is mapped to a name the meal filter can match.
                            string _BoardBasis = MapHotelBoardBasis.GetMappedBoardBasis(rateDet.meal.Replace("nomeal", "Room Only"));

                            // MealType is upper-cased and split on commas, and the mapped board
                            // basis must equal one entry exactly; an empty MealType lets every
                            // rate through.
                            if (string.IsNullOrEmpty(_searchRequest.Request.MealType) || _searchRequest.Request.MealType.ToUpper().Split(',').Contains(_BoardBasis))
                            {
                                // The response filter collects each master board basis once across
                                // all hotels; the duplicate check is a substring test on the
                                // comma-joined text.
                                if ((response.Filter.Meals == null || !response.Filter.Meals.Contains(_BoardBasis)) && MapHotelBoardBasis.IsMasterBoardBasis(_BoardBasis))
                                    response.Filter.Meals = response.Filter.Meals + (!string.IsNullOrEmpty(response.Filter.Meals) ? "," : "") + _BoardBasis;

                                if (_HotelStay.BasicPropertyInfo.Meals == null || !_HotelStay.BasicPropertyInfo.Meals.Contains(_BoardBasis))
                                    _HotelStay.BasicPropertyInfo.Meals = _HotelStay.BasicPropertyInfo.Meals + (!string.IsNullOrEmpty(_HotelStay.BasicPropertyInfo.Meals) ? "," : "") + _BoardBasis;

                                ratePrice = rateDet.rate_price.ToString();
                                // Amount 0 means no rate has been taken yet, so the first allowed
                                // rate is taken and any cheaper one replaces it. Example: allowed
                                // rates 120, 95 and 110 end with Amount 95 and that rate's board
                                // basis and deadline.
                                if ((Amount == 0 || Amount > Convert.ToDecimal(ratePrice)))
                                {
                                    BoardBasis = MapHotelBoardBasis.GetMappedBoardBasis(_BoardBasis);
                                    // With no free-cancellation date, the deadline becomes now,
                                    // which treats the rate as already inside its penalty period.
                                    for (int room = 0; room < AmenitiesDeadLine.Length; room++)
                                        AmenitiesDeadLine[room] = rateDet.cancellation_info.free_cancellation_before != null ? Convert.ToDateTime(rateDet.cancellation_info.free_cancellation_before) : DateTime.Now;
                                    Amount = Math.Round(Convert.ToDecimal(ratePrice), 2);
                                }
                            }
                        }
                        // Amount stays 0 when the hotel has no rates or none pass the meal filter;
                        // such hotels are dropped without being counted as parsed.
                        if (Amount > 0)
                        {
                            _HotelStay.BasicPropertyInfo.CnxPolicy = CancelPolicy.getCnxPolicy(AmenitiesDeadLine.Min(), _searchRequest.Agent.PrePaymentDeadline);
                            // BedType is used here to carry the cheapest rate's board basis, added
                            // only if it is not already present.
                            if (_HotelStay.BasicPropertyInfo.BedType == null || !_HotelStay.BasicPropertyInfo.BedType.Contains(BoardBasis))
                                _HotelStay.BasicPropertyInfo.BedType = _HotelStay.BasicPropertyInfo.BedType + (!string.IsNullOrEmpty(_HotelStay.BasicPropertyInfo.BedType) ? "," : "") + BoardBasis;

                            _HotelStay.TotalAmount = Amount;
                            ParseCount = ParseCount + 1;
                            response.HotelStays.Add(_HotelStay);
                        }
                    }
                }
                // Removes the comma after the last listed code before the array is closed, keeping
                // the audit file valid JSON.
                sbHotelCodesFilter = new StringBuilder(sbHotelCodesFilter.ToString().TrimEnd(",".ToCharArray()));
                sbHotelCodesFilter.Append("]");
                sbHotelCodesFilter.Append("}");
                Audit.SaveXml("RateHawk/Search/HotelCode_" + traceid, sbHotelCodesFilter.ToString(), "json");
            }
            catch (Exception ex) {
                Audit.Add(traceid, EventType.SearchRQ.ToString(), ex.Message, ex.ToString(), "RateHawk", false, "", "");
            }
        }

        /// <summary>
        /// Maps hotels from the rates endpoint into HotelStays. Each hotel is matched to city
        /// static data by supplier code through GetCommonHotelInfo_V1, falls back to the country
        /// temporary list for its name, and is priced at its cheapest rate that passes the meal
        /// filter. Any exception is logged and keeps the stays added so far.
        /// </summary>
        private void GetSearchRS_V3(List<Hotel> hotels, ref HotelSearchRS response, ref int supplierCount, ref int parseCount)
        {
            try
            {
                if (_searchRequest.dsHotelData == null)
                {
                    HotelStaticData htlSData = new HotelStaticData { GTCityId = _searchRequest.Request.HotelCity.GTCityId };
                    _searchRequest.dsHotelData = htlSData.GetHotelDetailCityWise();
                }

                // Index of supplier hotel code to static row: a row's supplier column can hold
                // several comma-separated codes, and the first row seen keeps a code. Example: a
                // value "abc, def" adds keys "abc" and "def".
                var hotelDict = new Dictionary<string, DataRow>();
                var hotelDataTable = _searchRequest.dsHotelData.Tables[0];
                var supplierColumn = "RateHawk";
                foreach (DataRow row in hotelDataTable.Rows)
                {
                    var rawValue = row[supplierColumn]?.ToString();

                    if (string.IsNullOrWhiteSpace(rawValue)) continue;

                    var splitCodes = rawValue
                                        .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                        .Select(k => k.Trim())
                                        .ToList();

                    foreach (var code in splitCodes)
                    {
                        if (!hotelDict.ContainsKey(code))
                            hotelDict[code] = row;
                    }
                }
                Dictionary<string, DataRow> newHotels = null;
                // The temporary list is grouped by HotelCode and only the first row of each group
                // is kept, so a repeated code cannot make ToDictionary throw.
                TempHotelList = new HotelStaticData { HotelSource = HotelSource.RateHawk, CountryCode = _searchRequest.Request.HotelCity.CountryCode }.GetTempHotelList();
                if (TempHotelList?.Tables.Count > 0)
                {
                    newHotels = TempHotelList.Tables[0]
                                            .AsEnumerable()
                                            .GroupBy(r => r.Field<string>("HotelCode"))
                                            .ToDictionary(g => g.Key, g => g.First());
                }

                // The filter's existing meal names are loaded first so that names from earlier
                // parses survive; the set ignores case and is written back only when it holds at
                // least one name.
                HashSet<string> meals = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (!string.IsNullOrEmpty(response.Filter.Meals))
                {
                    foreach (var m in response.Filter.Meals.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        meals.Add(m.Trim());
                }

                // requestedMeals stays null when no meal filter was requested, and null means
                // every rate is allowed below.
                HashSet<string> requestedMeals = null;
                if (!string.IsNullOrEmpty(_searchRequest.Request.MealType))
                {
                    requestedMeals = new HashSet<string>(
                        _searchRequest.Request.MealType.ToUpper().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries),
                        StringComparer.OrdinalIgnoreCase);
                }
                foreach (var hotel in hotels)
                {
                    supplierCount++;
                    HotelStay stay = new HotelStay { SourceId = (int)HotelSource.RateHawk, BasicPropertyInfo = new BasicPropertyInfoType { HotelCode = hotel.id } };

                    // GetCommonHotelInfo_V1 may rewrite HotelCode; a stay whose HotelCode then has
                    // an empty first '|' segment is dropped.
                    HotelProperty.GetCommonHotelInfo_V1(hotelDict, ref response, ref stay, supplierColumn);
                    if (string.IsNullOrEmpty(stay.BasicPropertyInfo.HotelCode.Split('|')[0]))
                    {
                        continue;
                    }

                    // When the static data gave no name, the country temporary list fills the
                    // basic info and marks the code with "0|"; a hotel with no name and no
                    // temporary row is not dropped here.
                    if (string.IsNullOrWhiteSpace(stay.BasicPropertyInfo.HotelName) && newHotels != null && newHotels.TryGetValue(hotel.id, out DataRow drHotel))
                    {
                        var basicInfoType = stay.BasicPropertyInfo;

                        basicInfoType.HotelName = drHotel["HotelName"] as string;
                        basicInfoType.StarRating = drHotel["StarRating"]?.ToString();
                        basicInfoType.PropertyType = drHotel["PropertyType"]?.ToString();
                        basicInfoType.HotelDescription = drHotel["Description"]?.ToString();
                        basicInfoType.Latitude = drHotel["Latitude"]?.ToString();
                        basicInfoType.Longitude = drHotel["Longitude"]?.ToString();
                        basicInfoType.HotelPictures = drHotel["HotelPicture"]?.ToString();

                        var addr = drHotel["Address"] as string;
                        if (!string.IsNullOrEmpty(addr))
                            basicInfoType.Address = new AddressType { AddressLines = new[] { addr } };

                        basicInfoType.HotelCode = $"0|{hotel.id}";

                        if (string.IsNullOrEmpty(basicInfoType.HotelName))
                            continue;
                    }

                    if (hotel.rates == null || hotel.rates.Count == 0)
                        continue;

                    Rate cheapestRate = null;
                    decimal cheapestAmount = decimal.MaxValue;

                    foreach (var rate in hotel.rates)
                    {
                        // A rate counts only if its price is present, parses as a decimal with the
                        // current culture, and its mapped board basis is in the filter. Example:
                        // allowed prices "120.50" and "99.00" leave the 99.00 rate.
                        if (rate.rate_price != null && decimal.TryParse(rate.rate_price, out decimal amt) && (requestedMeals == null || requestedMeals.Contains(MapHotelBoardBasis.GetMappedBoardBasis(rate.meal.Replace("nomeal", "Room Only")))))
                        {
                            if (amt < cheapestAmount)
                            {
                                cheapestAmount = amt;
                                cheapestRate = rate;
                            }
                        }
                    }
                    if (cheapestRate == null)
                        continue;

                    string boardBasis = MapHotelBoardBasis.GetMappedBoardBasis(cheapestRate.meal.Replace("nomeal", "Room Only"));
                    if (requestedMeals == null || requestedMeals.Contains(boardBasis))
                    {
                        if (MapHotelBoardBasis.IsMasterBoardBasis(boardBasis))
                            meals.Add(boardBasis);

                        stay.BasicPropertyInfo.Meals = AppendDistinct(stay.BasicPropertyInfo.Meals, boardBasis);

                        // The stored price is the cheapest rate's price rounded to 2 decimals.
                        stay.TotalAmount = Math.Round(Convert.ToDecimal(cheapestRate.rate_price), 2);

                        // Uses free_cancellation_before only when it holds a DateTime value;
                        // otherwise the deadline becomes now.
                        DateTime cancelDeadline = cheapestRate.cancellation_info?.free_cancellation_before is DateTime dt ? dt : DateTime.Now;
                        // Passes PrePaymentDeadline plus one day to getCnxPolicy, one day more
                        // than GetSearchRS passes for the same purpose.
                        stay.BasicPropertyInfo.CnxPolicy = CancelPolicy.getCnxPolicy(cancelDeadline, _searchRequest.Agent.PrePaymentDeadline + 1);

                        stay.BasicPropertyInfo.BedType = AppendDistinct(stay.BasicPropertyInfo.BedType, boardBasis);

                        parseCount++;
                        response.HotelStays.Add(stay);
                    }
                }

                // The filter's meal names are replaced with the set's contents, without
                // duplicates; their order follows the set.
                if (meals.Count > 0)
                    response.Filter.Meals = string.Join(",", meals);
            }
            catch (Exception ex)
            {
                Audit.Add(traceid, EventType.SearchRQ.ToString(), ex.Message, ex.ToString(), "RateHawk", false, "", "");
            }
        }

        /// <summary>
        /// Adds newValue to a comma-separated list unless it is already there, ignoring case.
        /// Example: ("BB", "RO") gives "BB,RO", while ("BB,RO", "bb") returns "BB,RO" unchanged; an
        /// empty newValue returns existing as it is.
        /// </summary>
        private static string AppendDistinct(string existing, string newValue)
        {
            if (string.IsNullOrEmpty(newValue)) return existing;
            if (string.IsNullOrEmpty(existing)) return newValue;

            var values = new HashSet<string>(existing.Split(','), StringComparer.OrdinalIgnoreCase);
            // HashSet.Add returns false for a value already present, so in that case the original
            // text is returned and not rebuilt.
            return values.Add(newValue) ? string.Join(",", values) : existing;
        }
        /// <summary>
        /// Builds the serialized HotelRoomRS for the hotel in pPriceRS whose id is in hotelId: name
        /// and images come from static data and the v3 hotel info call, and each rate becomes a
        /// RoomsType with tax notes, cancellation penalties and an encoded RoomTypeCode. It returns
        /// pPriceRS unchanged when it has no HotelResults, and serialized error text on any
        /// exception.
        /// </summary>
        private string GetRoomRS(string pPriceRS, string hotelId)
        {

            string returnRS = string.Empty;
            try
            {
                JObject json = (JObject)JsonConvert.DeserializeObject(pPriceRS);
                var results = json["HotelResults"];
                JavaScriptSerializer _javaSerializer = new JavaScriptSerializer();
                // The first '|' segment of the referenced hotel id is the engine hotel id, or "0"
                // when the hotel is known only by its supplier code.
                string[] ArrayhotelId = _searchRequest.Request.HotelRef.HotelId.Split('|');
                string taxNotes = string.Empty;
                HotelRoomRS hotelRoomRS = new HotelRoomRS();
                List<RoomsType> Roomslist = new List<RoomsType>();
                BasicAmenity roomAmenities = new BasicAmenity();
                string otherFacilities = string.Empty;
                hotelRoomRS.EchoToken = _searchRequest.EchoToken;
                hotelRoomRS.TransactionIdentifier = traceid;
                hotelRoomRS.TimeStamp = DateTime.Now;
                hotelRoomRS.SourceId = (int)HotelSource.RateHawk;
                Request request = _searchRequest.Request;
                if (results != null)
                {
                    foreach (var hotelResultToken in results)
                    {                        
                        _javaSerializer = new JavaScriptSerializer();
                        // Hotel pages can exceed JavaScriptSerializer's default size limit, so the
                        // limit is raised before each deserialization.
                        _javaSerializer.MaxJsonLength = Int32.MaxValue;
                        HotelResults hotelResult = _javaSerializer.Deserialize<HotelResults>(hotelResultToken.ToString());
                        foreach (var hotel in hotelResult.result.hotels)
                        {
                            // The hotel must match one of the requested codes after trimming; with
                            // several matches, each overwrites returnRS and the last one is
                            // returned.
                            if (hotelId.Split(',').Select(id => id.Trim()).Contains(hotel.id.ToString()))
                            {
                                string action = string.Empty;
                                string pHotelListRS = string.Empty;
                                // The hotel info request is sent through GetSupplierRS, which
                                // switches to the v3 base for this method and POSTs the JSON; on
                                // failure _HotelProp stays an empty Root.
                                action = "{\"id\": \"" + hotel.id.Trim() + "\",\"language\": \"en\"}";
                                Root _HotelProp = new Root();
                                if (GetSupplierRS(action, "hotel/info/?data=", ref pHotelListRS))
                                {
                                    _HotelProp = JsonConvert.DeserializeObject<Root>(pHotelListRS);
                                }
                                hotelRoomRS.HotelCode = hotel.id;                                
                                HotelStaticData htlStatic = new HotelStaticData();
                                // With a real engine hotel id, static data is reloaded for that
                                // hotel and replaces the request's cached data.
                                if (ArrayhotelId[0] != "0")
                                {
                                    htlStatic.GTHotelId = ArrayhotelId[0];
                                    _searchRequest.dsHotelData = htlStatic.GetHotelDetailByGTHotelId();
                                }
                                if (_searchRequest.dsHotelData != null)
                                    HotelProperty.GetHotelData(ref hotelRoomRS, _searchRequest.dsHotelData, ref roomAmenities, ref otherFacilities);
                                if (string.IsNullOrEmpty(hotelRoomRS.HotelName))
                                {
                                    DataSet dtHotel = new DataSet();
                                    // dtHotel was just created empty, so this condition always
                                    // holds and the hotel-wise temporary lookup always runs.
                                    if (dtHotel == null || dtHotel.Tables.Count == 0 || dtHotel.Tables[0].Rows.Count == 0)
                                    {
                                        htlStatic = new HotelStaticData();
                                        htlStatic.HotelSource = HotelSource.RateHawk;
                                        htlStatic.Id = hotel.id;
                                        dtHotel = htlStatic.GetTempHotelList_HotelWise();
                                    }
                                    try
                                    {
                                        // Indexing [0] throws when no row matches; the catch logs
                                        // it, and the hotel is then skipped because its name is
                                        // still empty.
                                        DataRow drHotel = dtHotel.Tables[0].Select("HotelCode='" + hotelRoomRS.HotelCode + "'")[0];
                                        if (drHotel != null)
                                        {
                                            hotelRoomRS.HotelCode = "0|" + hotel.id;
                                            hotelRoomRS.HotelName = Convert.ToString(drHotel["HotelName"]);
                                            if (drHotel["StarRating"] != DBNull.Value) hotelRoomRS.StarRating = Convert.ToString(drHotel["StarRating"]);
                                            if (drHotel["HotelPicture"] != DBNull.Value)
                                            {
                                                hotelRoomRS.Images = new Image[1];
                                                hotelRoomRS.Images[0] = new Image();
                                                hotelRoomRS.Images[0].Url = Convert.ToString(drHotel["HotelPicture"]);
                                            }

                                            // OtherImages, read from the first row of the table,
                                            // replaces the single picture set just above when
                                            // present.
                                            if (dtHotel.Tables[0].Rows[0]["OtherImages"] != DBNull.Value)
                                            {
                                                hotelRoomRS.Images = new Image[Convert.ToString(dtHotel.Tables[0].Rows[0]["OtherImages"]).Split(',').Length];
                                                for (int z = 0; z <= Convert.ToString(dtHotel.Tables[0].Rows[0]["OtherImages"]).Split(',').Length - 1; z++)
                                                {
                                                    hotelRoomRS.Images[z] = new Image();
                                                    hotelRoomRS.Images[z].Url = Convert.ToString(dtHotel.Tables[0].Rows[0]["OtherImages"]).Split(',')[z];
                                                }
                                            }

                                            if (dtHotel.Tables[0].Rows[0]["Description"] != DBNull.Value && Convert.ToString(dtHotel.Tables[0].Rows[0]["Description"]) != "") hotelRoomRS.HotelDescription = Convert.ToString(dtHotel.Tables[0].Rows[0]["Description"]);
                                            if (dtHotel.Tables[0].Rows[0]["Address"] != DBNull.Value && Convert.ToString(dtHotel.Tables[0].Rows[0]["Address"]) != "") hotelRoomRS.Address = Convert.ToString(dtHotel.Tables[0].Rows[0]["Address"]);
                                            if (dtHotel.Tables[0].Rows[0]["Latitude"] != DBNull.Value && Convert.ToString(dtHotel.Tables[0].Rows[0]["Latitude"]) != "") hotelRoomRS.Latitude = Convert.ToString(dtHotel.Tables[0].Rows[0]["Latitude"]);
                                            if (dtHotel.Tables[0].Rows[0]["Longitude"] != DBNull.Value && Convert.ToString(dtHotel.Tables[0].Rows[0]["Longitude"]) != "") hotelRoomRS.Longitude = Convert.ToString(dtHotel.Tables[0].Rows[0]["Longitude"]);

                                            // Room-facility rows with an empty Value are joined
                                            // with '|' for amenity filtering, and every other row
                                            // becomes a facility; distances get their unit
                                            // appended, so Value "2" with Unit "km" gives "2 km".
                                            if (dtHotel.Tables[1] != null)
                                            {
                                                string roomFacilities = string.Empty;
                                                hotelRoomRS.Facilities = new List<HotelFacilities>();
                                                foreach (DataRow dr in dtHotel.Tables[1].Rows)
                                                {
                                                    if (Convert.ToString(dr["SectionName"]).ToLower().Contains("room facilities") && string.IsNullOrEmpty(Convert.ToString(dr["Value"])))
                                                        roomFacilities = roomFacilities + (!string.IsNullOrEmpty(roomFacilities) ? "|" : "") + Convert.ToString(dr["FacilityName"]);
                                                    else
                                                        hotelRoomRS.Facilities.Add(new HotelFacilities() { Type = Convert.ToString(dr["SectionName"]), Description = Convert.ToString(dr["FacilityName"]), Value = Convert.ToString(dr["Value"]) + ((Convert.ToString(dr["SectionName"]).ToLower() == "distances") ? " " + Convert.ToString(dr["Unit"]) : "") });
                                                }
                                                roomAmenities = new BasicAmenity();
                                                if (roomFacilities != "")
                                                {
                                                    FilterHotelAmenity.FilterRoomAmenities(roomFacilities, ref roomAmenities);
                                                    otherFacilities = roomFacilities;
                                                }
                                            }
                                        }

                                    }
                                    catch (Exception ex)
                                    {
                                        Audit.Add(_searchRequest.TraceId, "GetSearchRS", ex.Message, ex.ToString(), "RateHawk", false, "", "");
                                    }
                                    if (string.IsNullOrEmpty(hotelRoomRS.HotelName))
                                    {
                                        continue;
                                    }
                                }
                                // Images from the hotel info call replace any static images
                                // whenever that call returned images; the array is sized on the
                                // first image and each URL's {size} placeholder becomes 1024x768.
                                int imgCount = 0;
                                foreach (var hI in _HotelProp.data.images)
                                {
                                    if (imgCount == 0)
                                    {
                                        hotelRoomRS.Images = new Image[_HotelProp.data.images.Count];
                                        hotelRoomRS.Images[0] = new Image();
                                        hotelRoomRS.Images[0].Url = hI.Replace("{size}", "1024x768");
                                        imgCount++;
                                    }
                                    else
                                    {
                                        hotelRoomRS.Images[imgCount] = new Image();
                                        hotelRoomRS.Images[imgCount].Url = hI.Replace("{size}", "1024x768");
                                        imgCount++;
                                    }
                                }
                                string roomAmenit = string.Empty;
                                // Facilities are rebuilt here from the info call's amenity groups,
                                // replacing those from static data, and otherFacilities is
                                // overwritten with the info call's room amenities below.
                                hotelRoomRS.Facilities = new List<HotelFacilities>();
                                foreach (var aGroups in _HotelProp.data.amenity_groups)
                                {
                                    // Exactly these three group names count as room amenities;
                                    // every other group becomes facilities whose Type is the group
                                    // name.
                                    if (aGroups.group_name == "Room Amenities" || aGroups.group_name == "Rooms" || aGroups.group_name == "Room")
                                    {
                                        foreach (var amen in aGroups.amenities)
                                        {
                                            roomAmenit = roomAmenit + (!string.IsNullOrEmpty(roomAmenit) ? "|" : "") + amen;
                                        }  
                                    }
                                    else
                                    {
                                        foreach (var amen in aGroups.amenities)
                                        {
                                            hotelRoomRS.Facilities.Add(new HotelFacilities() { Type = aGroups.group_name, Description = amen, Value = amen });
                                        }    
                                    }
                                }
                                FilterHotelAmenity.FilterRoomAmenities(roomAmenit, ref roomAmenities);
                                otherFacilities = roomAmenit;
                                hotelRoomRS.GTCityId = _searchRequest.Request.HotelCity.GTCityId;
                                hotelRoomRS.CountryCode = _searchRequest.Request.HotelCity.CountryCode;
                                HotelProperty.GetCityInfo(ref hotelRoomRS, _searchRequest.Request.HotelCity);
                                //RoomList 
                                Roomslist = new List<RoomsType>();
                                List<string> lstRoomRaw = new List<string>();
                                List<string> lstBoardTypes = new List<string>();
                                RoomsType roomtype;
                                // Each supplier rate becomes one RoomsType, with its own tax
                                // notes, penalties and RoomTypeCode.
                                foreach (var _rate in hotel.rates)
                                {
                                    roomtype = new RoomsType();
                                    lstRoomRaw = new List<string>();
                                    lstBoardTypes = new List<string>();

                                    taxNotes = string.Empty;
                                    // The room name and board are added once per requested room,
                                    // so the lists hold one entry per room before GetHotelRoomInfo
                                    // combines them; "nomeal" and "breakfast" are renamed for
                                    // display.
                                    for (int i = 0; i < request.Rooms.Count(); i++)
                                    {
                                        if (_rate.room_name != null)
                                            lstRoomRaw.Add(_rate.room_name);
                                        if (_rate.meal != null)
                                            lstBoardTypes.Add(_rate.meal.Replace("nomeal", "Room Only").Replace("breakfast","Bed & Breakfast"));
                                    }

                                    // One note per tax across all payment types, joined with
                                    // <br/>. Example: currency EUR, amount 5 and trans_key
                                    // "city_tax", not included by the supplier, gives "EUR 5--
                                    // city tax is not included in the room rate & is payable to
                                    // the hotel in the local currency".
                                    foreach (var paymentType in _rate.payment_options.payment_types)
                                    {
                                        if (paymentType.tax_data.taxes != null)
                                        {
                                            foreach (var tax in paymentType.tax_data.taxes)
                                            {
                                                if (tax.included_by_supplier)
                                                {
                                                    taxNotes = taxNotes + (string.IsNullOrEmpty(taxNotes) ? "" : "<br/>") + tax.currency_code + " " + tax.amount + "-- " + tax.trans_key.Replace("_", " ") + " is included in the room rate.";
                                                }
                                                else
                                                {
                                                    taxNotes = taxNotes + (string.IsNullOrEmpty(taxNotes) ? "" : "<br/>") + tax.currency_code + " " + tax.amount + "-- " + tax.trans_key.Replace("_", " ") + " is not included in the room rate & is payable to the hotel in the local currency";
                                                }

                                            }
                                        }
                                    }
                                    if (taxNotes != null)
                                        roomtype.AdditionalDetails += taxNotes;
                                    // FilterMealType is set only when every board entry still
                                    // contains the rate's raw meal text.
                                    if (lstBoardTypes.All(x => x.Contains(_rate.meal)))
                                        roomtype.FilterMealType = MapHotelBoardBasis.GetMappedBoardBasis(_rate.meal).ToUpper();
                                    roomtype.RoomType = HotelRoomsInfo.GetHotelRoomInfo(lstRoomRaw);
                                    roomtype.BoardBasis = HotelRoomsInfo.GetHotelRoomInfo(lstBoardTypes);
                                    // A rate is non-refundable only when non_refundable's text
                                    // form equals "true", ignoring case.
                                    roomtype.NonRefundable = _rate.non_refundable != null && _rate.non_refundable.ToString().ToLower() == "true";
                                    roomtype.TotalPrice = Math.Round(Convert.ToDecimal(_rate.rate_price), 2);
                                    roomtype.RoomAmenities = roomAmenities;
                                    roomtype.OtherFacilities = otherFacilities;

                                    List<CommonCancelPolicy> policyList = new List<CommonCancelPolicy>();
                                    CancelPenaltiesType cancelPenaltiesType = new CancelPenaltiesType();
                                    List<CancelPenaltyType> PenaltyType = new List<CancelPenaltyType>();
                                    List<Policy> policyRates = _rate.cancellation_info.policies;
                                    string supplierdeadline = string.Empty;
                                    // supplierdeadline is always empty at this point, so it takes
                                    // the free-cancellation date as yyyy-MM-dd, or stays empty
                                    // without one.
                                    if (string.IsNullOrEmpty(supplierdeadline))
                                        supplierdeadline = _rate.cancellation_info.free_cancellation_before != null ? Convert.ToDateTime(_rate.cancellation_info.free_cancellation_before).ToString("yyyy-MM-dd") : string.Empty;
                                    // Three cases: a free-cancellation date with policies maps
                                    // each policy; a date without policies charges the full price
                                    // from now until check-in; no date does the same and also adds
                                    // the default penalties from CancelPolicy.
                                    if (_rate.cancellation_info.free_cancellation_before != null)
                                    {
                                        if (policyRates != null && policyRates.Count > 0)
                                        {
                                            List<HotelBookingEngine.CancelPenaltyType> _CancelPenaltiesType = new List<HotelBookingEngine.CancelPenaltyType>();

                                            int ind = 0;
                                            foreach (var policy in policyRates)
                                            {
                                                CommonCancelPolicy policy2 = new CommonCancelPolicy();
                                                DateTime Start = new DateTime();
                                                DateTime End = new DateTime();
                                                CancelPenaltyType penaltyType2 = new CancelPenaltyType();
                                                penaltyType2.AmountPercent = new AmountPercentType();
                                                penaltyType2.AmountPercent.BasisType = HotelBookingEngine.AmountPercentTypeBasisType.FullStay;

                                                penaltyType2.AmountPercent.Amount = Convert.ToDecimal(policy.penalty.amount.ToString());

                                                // End receives the policy's start_at and Start its
                                                // end_at, and they are passed in that order to
                                                // getCancelPolicyDeadLine. A missing start_at with
                                                // an end_at gives End = now, and a missing end_at
                                                // with a start_at gives Start = check-in.
                                                if (!policy.start_at.HasValue && policy.end_at.HasValue)
                                                    End = DateTime.Now;
                                                else
                                                    End = Convert.ToDateTime(policy.start_at);
                                                if (!policy.end_at.HasValue && policy.start_at.HasValue)
                                                    Start = _searchRequest.Request.StayDateRange.Start;
                                                else
                                                    Start = Convert.ToDateTime(policy.end_at);

                                                // Once getCancelPolicyDeadLine has added penalties
                                                // and this is not the last index of that list, End
                                                // moves to one day after start_at.
                                                if (_CancelPenaltiesType.Count > 0 && ind != _CancelPenaltiesType.Count - 1)
                                                {
                                                    End = Convert.ToDateTime(policy.start_at).AddDays(1);
                                                }

                                                policy2.Amount = Convert.ToDecimal(policy.penalty.amount.ToString());
                                                // Each window is clamped so it never starts or ends
                                                // before now. Example: start_at in the past and
                                                // end_at three days ahead give Start = now and End =
                                                // three days ahead; a missing end_at ends the window
                                                // at check-in.
                                                policy2.Start = policy.start_at.HasValue ? End > DateTime.Now ? End : DateTime.Now : DateTime.Now;
                                                policy2.End = policy.end_at.HasValue ? Start > DateTime.Now ? Start : DateTime.Now : _searchRequest.Request.StayDateRange.Start;

                                                // A window whose start and end fall on the same day
                                                // is widened by one day, so each window covers at
                                                // least one calendar day.
                                                if (policy2.End != DateTime.Now.Date && policy2.End.ToString("dd/MM/yyyy") == policy2.Start.ToString("dd/MM/yyyy"))
                                                    policy2.End = policy2.End.AddDays(1);

                                                policy2.Room = "0";

                                                policyList.Add(policy2);

                                                CancelPolicy.getCancelPolicyDeadLine(ref penaltyType2, _searchRequest.Agent, End, Start, traceid, "RateHawk", ref _CancelPenaltiesType);
                                                ind++;
                                            }
                                            cancelPenaltiesType.CancelPenalties = _CancelPenaltiesType.ToArray();

                                        }
                                        else
                                        {

                                            // Without supplier policies, the full room price is
                                            // charged from now until check-in, and the supplier
                                            // deadline passed to GetInfo becomes today.
                                            CommonCancelPolicy policy = new CommonCancelPolicy();
                                            policy.Amount = Math.Round(roomtype.TotalPrice, 2);
                                            policy.End = _searchRequest.Request.StayDateRange.Start;
                                            policy.Start = DateTime.Now;
                                            policy.Room = "0";
                                            policyList.Add(policy);

                                            supplierdeadline = DateTime.Now.ToString("yyyy-MM-dd");
                                        }
                                    }
                                    else
                                    {
                                        CommonCancelPolicy policy2 = new CommonCancelPolicy();

                                        policy2.Amount = Math.Round(roomtype.TotalPrice, 2);
                                        policy2.End = _searchRequest.Request.StayDateRange.Start;
                                        policy2.Start = DateTime.Now;

                                        policy2.Room = "0";

                                        policyList.Add(policy2);

                                        supplierdeadline = DateTime.Now.ToString("yyyy-MM-dd");

                                        CancelPolicy.getDefaultCancelPolicy(ref cancelPenaltiesType, _searchRequest.Request.StayDateRange.End);
                                    }

                                    if (policyList != null && policyList.Count > 0)
                                    {
                                        // A policy already in force (starting today or earlier)
                                        // with a non-zero charge makes the rate non-refundable
                                        // below.
                                        var sortPolicy = policyList.Where(o => o.Start.Date <= DateTime.Now.Date && o.Amount != 0).ToList<CommonCancelPolicy>();                                       

                                        List<string> DateList = new List<string>();
                                        // Each distinct start and end date pair becomes a penalty
                                        // window; the policies covering the whole window are
                                        // summed, capped at the room price. Example: A (now to day
                                        // 5, 0) and B (day 5 to check-in, 200) give window A 0 and
                                        // window B 200.
                                        for (int i = 0; i < policyList.Count(); i++)
                                        {
                                            string DateTimeStart = policyList[i].Start.Date.ToString() + "_" + policyList[i].End.Date.ToString();
                                            DateList.Add(DateTimeStart);
                                        }
                                        DateList = DateList.Distinct().ToList<string>();
                                        for (int i = 0; i < DateList.Count(); i++)
                                        {
                                            // The window dates are turned back into DateTime from
                                            // their string form, which uses the current culture in
                                            // both directions.
                                            List<CommonCancelPolicy> cancelPolData = policyList.Where(o => o.Start.Date <= Convert.ToDateTime(DateList[i].Split('_')[0]).Date && o.End.Date >= Convert.ToDateTime(DateList[i].Split('_')[1]).Date).ToList<CommonCancelPolicy>();

                                            AmountPercentType amountPerc = new AmountPercentType();
                                            CancelPenaltyType penaltyType3 = new CancelPenaltyType();
                                            amountPerc.Amount = cancelPolData.Sum(o => o.Amount);
                                            if (Math.Round(roomtype.TotalPrice, 2) < Math.Round(amountPerc.Amount, 2))
                                            {
                                                amountPerc.Amount = Math.Round(roomtype.TotalPrice, 2);
                                            }
                                            amountPerc.BasisType = HotelBookingEngine.AmountPercentTypeBasisType.FullStay;
                                            penaltyType3.AmountPercent = amountPerc;
                                            penaltyType3.Start = Convert.ToDateTime(DateList[i].Split('_')[0]).Date;
                                            penaltyType3.End = Convert.ToDateTime(DateList[i].Split('_')[1]).Date;
                                            PenaltyType.Add(penaltyType3);
                                        }

                                        // Adjacent windows with equal amounts are merged by
                                        // extending the earlier one's End. Example: amounts 0, 0
                                        // and 200 become one 0 window followed by a 200 window.
                                        List<CancelPenaltyType> penaltyUniqueList = new List<CancelPenaltyType>();
                                        for (int r = 0; r < PenaltyType.Count; r++)
                                        {
                                            if (r == 0)
                                            {
                                                penaltyUniqueList.Add(PenaltyType[r]);
                                            }
                                            else
                                            {
                                                if (PenaltyType[r].AmountPercent.Amount != PenaltyType[r - 1].AmountPercent.Amount)
                                                {
                                                    penaltyUniqueList.Add(PenaltyType[r]);
                                                }
                                                else
                                                {
                                                    penaltyUniqueList[penaltyUniqueList.Count - 1].End = PenaltyType[r].End;
                                                }
                                            }
                                        }
                                        PenaltyType.Clear();
                                        PenaltyType = penaltyUniqueList;
                                        CancelPenaltiesType penaltiesType = new CancelPenaltiesType();
                                        if (PenaltyType != null && PenaltyType.Count > 0)
                                        {
                                            // Zero-amount windows are left out of the published
                                            // penalties, so only the charged periods remain.
                                            PenaltyType = PenaltyType.Where(o => o.AmountPercent.Amount != 0).ToList<CancelPenaltyType>();
                                            penaltiesType.CancelPenalties = PenaltyType.ToArray();
                                        }
                                        // The published penalties share these objects, so each one
                                        // now charges the full room price and starts 1 +
                                        // PrePaymentDeadline days earlier. Example: a start on the
                                        // 10th with PrePaymentDeadline 2 moves to the 7th.
                                        PenaltyType.Where(x => x.AmountPercent != null).ToList().ForEach(x =>
                                        {
                                            x.AmountPercent.Amount = roomtype.TotalPrice;
                                            x.Start = x.Start.AddDays(-1).AddDays(-_searchRequest.Agent.PrePaymentDeadline);
                                        });
                                        roomtype.CancelPolicies = penaltiesType;

                                        DateTime deadlineDate = new DateTime();
                                        if (sortPolicy.Count() > 0)
                                        {
                                            roomtype.CnxPolicy = "Non Refundable";
                                            deadlineDate = DateTime.Now.Date;
                                        }
                                        else
                                        {
                                            // The free-cancellation text uses the end of the first
                                            // zero-amount policy, moved back 1 +
                                            // PrePaymentDeadline days. Example: an end on the 15th
                                            // with PrePaymentDeadline 2 shows "Free CXL until" the
                                            // 12th.
                                            List<DateTime> nonRefundbleDates = policyList.Where(o => o.Amount == 0).Select(o => o.End).Distinct().ToList<DateTime>();
                                            deadlineDate = nonRefundbleDates[0];
                                            deadlineDate = deadlineDate.AddDays(-1);
                                            deadlineDate = deadlineDate.AddDays(-_searchRequest.Agent.PrePaymentDeadline);
                                            deadlineDate = deadlineDate.Date;
                                            roomtype.CnxPolicy = "Free CXL until " + deadlineDate.ToString("dd/MM/yyyy");
                                        }
                                    }
                           
                                    // RoomTypeCode is
                                    // "book_hash|sourceId|encoded(price|currency|deadline)";
                                    // GetBookingRQ later reads segment 0 back as the book_hash.
                                    roomtype.RoomTypeCode = _rate.book_hash + "|" + (int)HotelSource.RateHawk + "|" + GetInfo(_rate.rate_price, _rate.rate_currency.ToString(), supplierdeadline);                                  
                                    Roomslist.Add(roomtype);
                                }
                                hotelRoomRS.RoomTypes = Roomslist.ToArray();
                                returnRS = Common.Serialize(hotelRoomRS);
                            }
                        }
                    }
                }
                else
                {
                    returnRS = pPriceRS;
                }
            }
            catch (Exception ex)
            {
                returnRS = Audit.SerializeError(ex.Message, traceid);
                Audit.Add(traceid, EventType.Booking.ToString(), ex.Message, ex.ToString(), "RateHawk", false, "", "");
            }
            return returnRS;
        }
        /// <summary>
        /// Reserves a room and returns the serialized HotelBookRS, or an empty string when nothing
        /// is sent or parsing fails. The supplier is contacted only when the IsBookingLive setting
        /// is "1", and the booking record is stored only after a successful reserve call.
        /// </summary>
        public string Book(HotelBookRQ BookRequest)
        {
            string Response = string.Empty, bookingResponse = string.Empty;
            traceid = BookRequest.TraceId;
            bool status = false;
            if (getCredentials(BookRequest.AgentSupplierMapping))
            {
                string BookURL = string.Empty;
                try
                {

                    BookURL = GetBookingRQ(BookRequest);
                    Audit.SaveXml("RateHawk/Booking/RQ_" + traceid, BookURL, "json");
                }
                catch (Exception ex)
                {
                    Audit.HotelBookingLog(traceid,EventType.Book.ToString(), "error while generating book request: Exception - " + ex.Message, ex.ToString(), "RateHawk", false);
                }
                // BookURL holds the JSON body despite its name; it is empty when building the
                // request threw, and then nothing is sent.
                if (BookURL != string.Empty && ConfigurationManager.AppSettings["IsBookingLive"] == "1")
                {
                    if (GetSupplierRS(BookURL, "order/reserve", ref bookingResponse))
                    {
                        try
                        {
                            // GetBookingRS polls the order status and sets status to true only on
                            // a confirmed order.
                            Response = GetBookingRS(bookingResponse, BookRequest, ref status);
                            Audit.InsertBookingDetail(BookRequest.FileBookingId, BookRequest.TraceId, "RateHawk", BookRequest.Agent.UserName, status.ToString(), BookURL, bookingResponse, Common.Serialize(BookRequest), Response,"RateHawk");
                        }
                        catch (Exception ex)
                        {
                            Audit.HotelBookingLog(traceid,EventType.Book.ToString(), "exception while parsing booking response: Exception - " + ex.Message, ex.ToString() + " | Request:-" + BookURL, "RateHawk", false);
                        }
                    }
                    else
                    {
                        Audit.HotelBookingLog(traceid,EventType.Book.ToString(), "exception while supplier booking interation", "Request:-" + BookURL + " Response:-" + bookingResponse, "RateHawk", false);
                    }

                }
                else 
                {
                    Audit.HotelBookingLog(traceid,EventType.Book.ToString(), "exception while supplier booking interation", "Request:-" + BookURL + " Response:-" + bookingResponse, "RateHawk", false);
                }

                // The reply file is written in every credentialed case, including when no call was
                // made and the reply is empty.
                Audit.SaveXml("RateHawk/Booking/RS_" + traceid, bookingResponse, "json");
                if (ConfigurationManager.AppSettings["IsSaveBookingLogs"] == "1")
                    Audit.CopyLogsByTraceId(traceid, BookRequest.FileBookingId, "RateHawk");
            }
            else
                Audit.HotelBookingLog(traceid,EventType.Book.ToString(), "Credentials Not Found", string.Empty, "RateHawk", false);
            return Response;
        }

        /// <summary>
        /// Waits for the reserved order to settle by polling order/status every 10 seconds. It
        /// returns HotelBookRS with Status "Success" and a SupplierRef only when the status is OK,
        /// "Fail" otherwise, and an empty string if reading the reply throws.
        /// </summary>
        private string GetBookingRS(string BookingRS, HotelBookingEngine.HotelBookRQ BookingRQ, ref bool status)
        {

            string returnRS = string.Empty;
            try
            {
                dynamic data = JsonConvert.DeserializeObject(BookingRS);
                var jsonSerialiser = new JavaScriptSerializer();
                string response = string.Empty;
                HotelBookRS bookRsHub = new HotelBookRS();
                bookRsHub.FileBookingId = BookingRQ.FileBookingId;
                bookRsHub.Status = "Fail";
                // The loop waits 10 seconds before every status query and repeats only while the
                // status is PROCESSING; there is no count limit, and every other outcome reaches
                // the break.
                while (true)
                {

                    Thread.Sleep(10000);
                    // data starts as the reserve reply and is replaced by each status reply, so
                    // each status reply must also carry result.partner_order_id for polling to go
                    // on; without it the loop ends as "Fail".
                    if (data != null && data["result"]["partner_order_id"] != null)
                    {
                        try
                        {
                            Audit.SaveXml("RateHawk/Booking/StatusRQ_" + traceid, "order/status?data={\"partner_order_id\": \"" + data["result"]["partner_order_id"] + "\"}", "json");
                            if (GetSupplierRS("", "order/status?data={\"partner_order_id\": \"" + data["result"]["partner_order_id"] + "\"}", ref response))
                            {
                                data = JsonConvert.DeserializeObject(response);
                                jsonSerialiser = new JavaScriptSerializer();
                                jsonSerialiser.MaxJsonLength = Int32.MaxValue;
                                BookResponse status_hub = jsonSerialiser.Deserialize<BookResponse>(response);
                                if (status_hub.Result.status.ToUpper() == "OK")
                                {
                                    // SupplierRef is the upper-cased partner order id, a '-' and
                                    // the supplier order id; for example "abc" and 12345 give
                                    // "ABC-12345". CancelBookingRQRS splits at the '-' to recover
                                    // the partner id.
                                    bookRsHub.SupplierRef = status_hub.Result.partner_order_id.ToUpper() + "-" + status_hub.Result.order_id.ToString();
                                    status = true;
                                    bookRsHub.Status = "Success";
                                }
                                else
                                {
                                    if (data["result"]["status"].ToString().ToUpper() == "PROCESSING")
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        bookRsHub.Status = "Fail";
                                    }
                                }
                            }
                            else
                            {
                                bookRsHub.Status = "Fail";
                            }
                            Audit.SaveXml("RateHawk/Booking/StatusRS_" + traceid, response, "json");
                        }
                        catch (Exception ex)
                        {
                            response = ex.Message;
                            Audit.SaveXml("RateHawk/Booking/StatusRS_" + traceid, response, "json");
                            Audit.HotelBookingLog(traceid,EventType.Book.ToString(), ex.Message, ex.ToString(), "RateHawk", false);
                        }
                    }
                    break;
                }
                returnRS = Common.Serialize(bookRsHub);
            }
            catch (Exception ex1)
            {
                Audit.HotelBookingLog(traceid,EventType.Book.ToString(), ex1.Message, ex1.ToString(), "RateHawk", false);
            }
            return returnRS;
        }

        /// <summary>
        /// Builds the reserve JSON body: a partner order id of "RHK" plus the current time to the
        /// second, the guests per room, the book_hash taken from segment 0 of RoomTypeCode, and
        /// contact details. Free-text values go through JsonString so they are quoted and escaped.
        /// </summary>
        private string GetBookingRQ(HotelBookRQ BookRequest)
        {
            string Partnerorderid = "RHK" + DateTime.Now.ToString("ddMMyyyyHHmmss");
            StringBuilder bookRQ = new StringBuilder();
            bookRQ.Append("{");
            bookRQ.Append("\"partner_order_id\":\"" + Partnerorderid + "\",");
            bookRQ.Append("\"user_comment\":" + JsonString(BookRequest.Remarks) + ",");
            // When no mobile number is given, a fixed placeholder number is sent instead.
            bookRQ.Append("\"phone\":" + JsonString(BookRequest.MobileNo != null && BookRequest.MobileNo != "" ? BookRequest.MobileNo : "0100 000 0000") + ",");
            bookRQ.Append("\"rooms\":[");
            for (int i = 0; i < BookRequest.Rooms.Count(); i++)
            {
                // A comma goes before every room and guest object except the first, keeping the
                // arrays valid JSON.
                bookRQ.Append(i == 0 ? "{" : ",{");
                bookRQ.Append("\"guests\": [");
                for (int j = 0; j < BookRequest.Rooms[i].Adults.Count(); j++)
                {
                    bookRQ.Append(j == 0 ? "{" : ",{");
                    bookRQ.Append("\"first_name\": " + JsonString(BookRequest.Rooms[i].Adults[j].FirstName.ToUpper()) + ",");
                    bookRQ.Append("\"last_name\": " + JsonString(BookRequest.Rooms[i].Adults[j].LastName.ToUpper()));
                    bookRQ.Append("}");
                }
                if (BookRequest.Rooms[i].Childs != null && BookRequest.Rooms[i].Childs.Count() > 0)
                {
                    for (int k = 0; k <= BookRequest.Rooms[i].Childs.Count() - 1; k++)
                    {
                        // Children always get a leading comma, so a room needs at least one adult
                        // written before them for the array to stay valid.
                        bookRQ.Append(",{");

                        bookRQ.Append("\"first_name\": " + JsonString(BookRequest.Rooms[i].Childs[k].FirstName.ToUpper().Trim()) + ",");
                        bookRQ.Append("\"last_name\": " + JsonString(BookRequest.Rooms[i].Childs[k].LastName.ToUpper().Trim()) + ",");
                        // Age is written unquoted, as a JSON number.
                        bookRQ.Append("\"age\": " + BookRequest.Rooms[i].Childs[k].Age);
                        bookRQ.Append("}");
                    }
                }
                bookRQ.Append("]");
                bookRQ.Append("}");
            }
            bookRQ.Append("],");
            bookRQ.Append("\"lang\":\"en\",");
            bookRQ.Append("\"book_hash\":" + JsonString(BookRequest.Accommodation.RoomTypeCode.Split('|')[0]) + ",");
            bookRQ.Append("\"user_ip\":\"203.0.113.10\",");
            bookRQ.Append("\"email\":" + JsonString(BookRequest.EmailId != null ? BookRequest.EmailId.Trim().TrimEnd().TrimStart() : ""));
            bookRQ.Append("}");
            return bookRQ.ToString();
        }

        /// <summary>
        /// JsonConvert.ToString returns a quoted, escaped JSON string literal; null becomes an
        /// empty string literal.
        /// </summary>
        private static string JsonString(string value)
        {
            return JsonConvert.ToString(value ?? string.Empty);
        }

        /// <summary>
        /// Cancels the order named by the part of SupplierRef before '-' and returns the serialized
        /// HotelCancelRQRS. CancelStatus is "Confirmed" only when the supplier reports success; the
        /// result is an empty string when the call fails, and the exception message when the outer
        /// block throws.
        /// </summary>
        public string CancelBookingRQRS(HotelCancelRQRS CancelRequest)
        {
            string responseCancelStatus = string.Empty;
            string responseFromSupplier = string.Empty;
            traceid = CancelRequest.TraceId;
            try
            {
                if (getCredentials(CancelRequest.AgentSupplierMapping))
                {
                    StringBuilder cancelRQ = new StringBuilder();
                    cancelRQ.Append("{");
                    cancelRQ.Append("\"partner_order_id\":\"" + CancelRequest.SupplierRef.Split('-')[0].Trim() + "\"");
                    cancelRQ.Append("}");
                    Audit.SaveXml("RateHawk/Cancel/RQ_" + traceid, cancelRQ.ToString(), "json");
                    // "order/cancel" is not among the POST methods, so GetSupplierRS sends a GET
                    // and the order id travels only in the URL's data parameter.
                    if (GetSupplierRS(cancelRQ.ToString(), "order/cancel?data=" + cancelRQ.ToString(), ref responseFromSupplier))
                    {
                        try
                        {
                            Audit.SaveXml("RateHawk/Cancel/RS_" + traceid, responseFromSupplier, "json");
                            if (ConfigurationManager.AppSettings["IsSaveBookingLogs"] == "1")
                                Audit.CopyLogsByTraceId(traceid, CancelRequest.FileBookingId, "RateHawk");
                            HotelCancelRQRS CancelRS = new HotelCancelRQRS();
                            dynamic data = (JsonConvert.DeserializeObject(responseFromSupplier));
                            if (data["result"]["success"].ToString().ToLower() == "true")
                            {
                                // The charge is read from amount_payable only on success;
                                // otherwise CancelRS keeps its default values.
                                CancelRS.CancellationCharge = data["result"]["amount_payable"];
                                CancelRS.CancelStatus = "Confirmed";
                            }
                            responseCancelStatus = Common.Serialize(CancelRS);
                        }
                        catch (Exception ex)
                        {
                            Audit.Add(traceid,EventType.Cancel.ToString(), ex.Message, ex.ToString(), "RateHawk", false, "", "");
                        }
                    }
                }
                else
                {
                    Audit.SaveXml("RateHawk/Cancel/RS_" + traceid, responseFromSupplier, "json");
                    Audit.Add(traceid,EventType.Cancel.ToString(), "Credentials Not Found", "", "RateHawk", false, "", "");
                }
            }
            catch (Exception ex)
            {
                responseCancelStatus = ex.Message;
                Audit.Add(traceid,EventType.Cancel.ToString(), ex.Message, ex.ToString(), "RateHawk", false, "", "");
            }
            return responseCancelStatus;
        }

        #endregion

        #region  Private Method
        /// <summary>
        /// Sends one supplier request and puts the reply, or serialized error text, into pSearchRS.
        /// It returns true only when the reply parses as a JSON object with no "errors" token and
        /// does not report zero hotels.
        /// </summary>
        private bool GetSupplierRS(string pRequest, string method, ref string pSearchRS)
        {
            try
            {
                if (method == "hotel/info/?data=")
                    HotelActionURL = ConfigurationManager.AppSettings["RateHawkApiUrl"] + "v3/";
                else
                    HotelActionURL = ConfigurationManager.AppSettings["RateHawkApiUrl"] + "v2/";
                // Only hotelpage requests carry the request text in the URL, as the hotel code
                // with its "?data=" JSON; every other method sends the request text as the body or
                // not at all.
                HttpWebRequest objRequest = (HttpWebRequest)WebRequest.Create(new Uri(method.Contains("hotelpage") ? HotelActionURL + method + pRequest : HotelActionURL + method));
                // Basic authentication: "user:password" is encoded with the system default code
                // page and then Base64-encoded.
                objRequest.Headers.Add("Authorization", "Basic " + System.Convert.ToBase64String(System.Text.Encoding.Default.GetBytes((_userName + ":" + _password))));
                objRequest.Headers.Add("Accept-Encoding", "gzip, deflate");
                objRequest.ProtocolVersion = HttpVersion.Version10;
                
                // These four method families are POSTed with the request as a UTF-8 JSON body;
                // every other method, including hotelpage, order/status and order/cancel, is a
                // GET.
                if (method.Contains("order/reserve") || method.Contains("hotel/rates?data=") || method.Contains("hotel/info/?data=") || method.Contains("region/hotel/list?data="))
                {
                    objRequest.Method = "POST";
                    objRequest.ContentType = "application/json";
                    objRequest.Accept = "application/json";
                    byte[] data = Encoding.UTF8.GetBytes(pRequest);
                    using (Stream stream = objRequest.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                        stream.Close();
                    }
                }
                else
                {
                    objRequest.Method = "GET";
                }
                using (HttpWebResponse httpResponse = (HttpWebResponse)objRequest.GetResponse())
                {
                    // The reply is gunzipped only when the server declares gzip; any other
                    // encoding is read as plain text.
                    if (httpResponse.Headers.Get("Content-Encoding") != null && httpResponse.Headers.Get("Content-Encoding").ToLower() == "gzip")
                    {
                        StreamReader readStreamGzip = new StreamReader(new System.IO.Compression.GZipStream(httpResponse.GetResponseStream(), System.IO.Compression.CompressionMode.Decompress));
                        pSearchRS = readStreamGzip.ReadToEnd();
                    }
                    else
                    {
                        StreamReader readStreamDefault = new StreamReader(httpResponse.GetResponseStream());
                        pSearchRS = readStreamDefault.ReadToEnd();
                    }
                    // JObject.Parse throws on a reply that is not a JSON object, and the general
                    // catch turns that into false with error text.
                    JObject parsedJson = JObject.Parse(pSearchRS);
                    // A reply with no hotels counts as a failure, so callers skip it the same way
                    // as an error; the check matches the exact text "total_hotels":0 with no
                    // space.
                    if (parsedJson.SelectToken("errors") != null || pSearchRS.Contains("\"total_hotels\":0"))
                        return false;
                }
            }
            //To catch The remote server returned an error: (404) Not Found.
            catch (System.Net.WebException webex)
            {
                WebResponse httpResponse = webex.Response;
                if (webex.Message == "The remote server returned an error: (404) Not Found.")
                {
                    // A 404 body is always read through gzip decompression; any other error body
                    // is read as plain text below.
                    StreamReader streamErr = new StreamReader(new System.IO.Compression.GZipStream(httpResponse.GetResponseStream(), System.IO.Compression.CompressionMode.Decompress));
                    pSearchRS = streamErr.ReadToEnd();
                    pSearchRS = Audit.SerializeError(pSearchRS, traceid);
                    return false;
                }
                try
                {
                    Stream stream = httpResponse.GetResponseStream();
                    pSearchRS = new StreamReader(stream).ReadToEnd();
                    pSearchRS = Audit.SerializeError(pSearchRS, traceid);
                }
                catch (Exception e)
                {
                    pSearchRS = Audit.SerializeError(e.Message, traceid);
                    return false;

                }
                return false;
            }
            catch (Exception ex)
            {
                pSearchRS = Audit.SerializeError(ex.Message, traceid);
                return false;

            }
            return true;
        }

        /// <summary>
        /// Same request logic as GetSupplierRS, but it returns the reply text itself so it can run
        /// as a Task&lt;string&gt; in the batch search. Error replies, zero-hotel replies and
        /// serialized exceptions are all returned as text for CollectHotels to sort out.
        /// </summary>
        private string httpPost(string pRequest, string method)
        {
            string pSearchRS = string.Empty;
            try
            {

                // Runs on thread-pool threads; HotelActionURL is thread-static, so each thread
                // sets and then reads its own copy.
                if (method == "hotel/info/?data=")
                    HotelActionURL = ConfigurationManager.AppSettings["RateHawkApiUrl"] + "v3/";
                else
                    HotelActionURL = ConfigurationManager.AppSettings["RateHawkApiUrl"] + "v2/";
                HttpWebRequest objRequest = (HttpWebRequest)WebRequest.Create(new Uri(method.Contains("hotelpage") ? HotelActionURL + method + pRequest : HotelActionURL + method));
                objRequest.Headers.Add("Authorization", "Basic " + System.Convert.ToBase64String(System.Text.Encoding.Default.GetBytes((_userName + ":" + _password))));
                objRequest.Headers.Add("Accept-Encoding", "gzip, deflate");
                objRequest.ProtocolVersion = HttpVersion.Version10;

                if (method.Contains("order/reserve") || method.Contains("hotel/rates?data=") || method.Contains("hotel/info/?data=") || method.Contains("region/hotel/list?data="))
                {
                    objRequest.Method = "POST";
                    objRequest.ContentType = "application/json";
                    objRequest.Accept = "application/json";
                    byte[] data = Encoding.UTF8.GetBytes(pRequest);
                    using (Stream stream = objRequest.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                        stream.Close();
                    }
                }
                else
                {
                    objRequest.Method = "GET";
                }
                using (HttpWebResponse httpResponse = (HttpWebResponse)objRequest.GetResponse())
                {
                    if (httpResponse.Headers.Get("Content-Encoding") != null && httpResponse.Headers.Get("Content-Encoding").ToLower() == "gzip")
                    {
                        StreamReader readStreamGzip = new StreamReader(new System.IO.Compression.GZipStream(httpResponse.GetResponseStream(), System.IO.Compression.CompressionMode.Decompress));
                        pSearchRS = readStreamGzip.ReadToEnd();
                    }
                    else
                    {
                        StreamReader readStreamDefault = new StreamReader(httpResponse.GetResponseStream());
                        pSearchRS = readStreamDefault.ReadToEnd();
                    }
                    JObject parsedJson = JObject.Parse(pSearchRS);
                    // Both this early return and the normal path return the same text, so error
                    // and zero-hotel replies reach the caller unchanged.
                    if (parsedJson.SelectToken("errors") != null || pSearchRS.Contains("\"total_hotels\":0"))
                        return pSearchRS;

                }
            }
            //To catch The remote server returned an error: (404) Not Found.
            catch (System.Net.WebException webex)
            {
                WebResponse httpResponse = webex.Response;
                if (webex.Message == "The remote server returned an error: (404) Not Found.")
                {
                    StreamReader streamErr = new StreamReader(new System.IO.Compression.GZipStream(httpResponse.GetResponseStream(), System.IO.Compression.CompressionMode.Decompress));
                    pSearchRS = streamErr.ReadToEnd();
                    pSearchRS = Audit.SerializeError(pSearchRS, traceid);
                    return pSearchRS;
                }
                try
                {
                    Stream stream = httpResponse.GetResponseStream();
                    pSearchRS = new StreamReader(stream).ReadToEnd();
                    pSearchRS = Audit.SerializeError(pSearchRS, traceid);
                }
                catch (Exception e)
                {
                    pSearchRS = Audit.SerializeError(e.Message, traceid);
                    return pSearchRS;

                }
                return pSearchRS;
            }
            catch (Exception ex)
            {
                pSearchRS = Audit.SerializeError(ex.Message, traceid);
                return pSearchRS;

            }
            return pSearchRS;
        }

        /// <summary>
        /// Fills _userName and _password for the current agent's supplier mapping and returns
        /// whether credentials were found; the replacement text it also receives is not used here.
        /// </summary>
        private bool getCredentials(List<AgentSupplierMapping> AgentSupplierMapping)
        {
            string HotelCodeReplacements = string.Empty;

            return Credentials.getCredentials(AgentSupplierMapping, ref _userName, ref _password, ref HotelCodeReplacements, traceid, "RHK", true);
        }

        /// <summary>
        /// Packs the rate's total, currency and cancellation deadline as "total|currency|deadline"
        /// and encodes it for the last part of RoomTypeCode. Example: total "150.00", currency
        /// "EUR" and an empty deadline use today's date as yyyy-MM-dd.
        /// </summary>
        private string GetInfo(string total, string currency, string supplierdeadline)
        {
            string id = total + "|" + currency + "|" + (supplierdeadline != string.Empty ? supplierdeadline : DateTime.Now.ToString("yyyy-MM-dd"));
            return EncryptDecryptData.Encode(id);
        }
        #endregion
    }
}
