// Stand-in for the RateHawk B2B API, which can't be had here: a small HttpListener server on
// 127.0.0.1 that answers the calls the RateHawk adapter makes, each reply computed from the request
// and the inventory in inventory.json beside it (regions, hotels, rooms). Orders live in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RateHawkStub
{
    public class RateHawkApi
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly JObject inventory;
        /// <summary>
        /// Orders are lost when the stub stops, unlike RateHawk, which keeps them.
        /// </summary>
        private readonly Dictionary<string, JObject> orders = new Dictionary<string, JObject>();
        private int lastOrderId = 1000;

        public static void Main(string[] args)
        {
            int port = 0;
            if (args.Length != 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: mono RateHawkStub.exe <port>");
                Environment.Exit(1);
            }
            new RateHawkApi(port).Start();
            Console.WriteLine("RateHawk API stand-in listening on http://127.0.0.1:" + port + "/api/b2b/");
            Thread.Sleep(Timeout.Infinite);
        }

        public RateHawkApi(int port)
        {
            inventory = Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "inventory.json")));
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/api/b2b/");
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Serve(context));
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath.Substring("/api/b2b/".Length).TrimEnd('/');
            int status = 200;
            JObject reply;
            try
            {
                string data = context.Request.QueryString["data"];
                if (string.IsNullOrEmpty(data))
                    using (StreamReader reader = new StreamReader(context.Request.InputStream))
                        data = reader.ReadToEnd();
                JObject request = string.IsNullOrWhiteSpace(data) ? new JObject() : Parse(data);
                request["account"] = Account(context.Request.Headers["Authorization"]);
                if (path == "v2/region/hotel/list")
                    reply = Result(new JObject { ["ids"] = new JArray(Region(request["region_id"])["hotels"].Select(h => h["id"])) });
                else if (path == "v2/hotel/rates")
                    reply = Rates(request, request["ids"] != null ? request["ids"].Select(id => FindHotel((string)id)) : Region(request["region_id"])["hotels"]);
                else if (path.StartsWith("v2/hotelpage/"))
                    reply = Rates(request, new[] { FindHotel(path.Substring("v2/hotelpage/".Length)) });
                else if (path == "v3/hotel/info")
                    reply = Info(request);
                else if (path == "v2/order/reserve")
                    reply = Reserve(request);
                else if (path == "v2/order/status")
                    reply = Result(Status(FindOrder(request)));
                else if (path == "v2/order/cancel")
                    reply = Cancel(request);
                else
                {
                    status = 404;
                    reply = Error("unknown endpoint: " + path);
                }
            }
            catch (Exception e)
            {
                reply = Error(e.Message);
            }
            Write(context, status, reply.ToString(Formatting.None));
        }

        private static JObject Parse(string json)
        {
            using (JsonTextReader reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
                return JObject.Load(reader);
        }

        private static void Write(HttpListenerContext context, int status, string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            if ((context.Request.Headers["Accept-Encoding"] ?? string.Empty).Contains("gzip"))
            {
                using (MemoryStream packed = new MemoryStream())
                {
                    using (GZipStream gzip = new GZipStream(packed, CompressionMode.Compress))
                        gzip.Write(body, 0, body.Length);
                    body = packed.ToArray();
                }
                context.Response.AddHeader("Content-Encoding", "gzip");
            }
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private static JObject Result(JToken result)
        {
            return new JObject { ["result"] = result };
        }

        private static JObject Error(string message)
        {
            return new JObject { ["errors"] = new JArray(message), ["result"] = null };
        }

        /// <summary>
        /// The user of the call's Basic authorization: orders are kept under the account that made them.
        /// </summary>
        private static string Account(string authorization)
        {
            // Only the user part is read and the key after ':' is never checked, unlike RateHawk,
            // which refuses a call whose key does not match.
            string basic = (authorization ?? string.Empty).Replace("Basic ", string.Empty);
            return Encoding.UTF8.GetString(Convert.FromBase64String(basic)).Split(':')[0];
        }

        private JToken Region(JToken regionId)
        {
            return inventory["regions"].FirstOrDefault(r => (string)r["id"] == (string)regionId)
                ?? throw new ArgumentException("unknown region: " + regionId);
        }

        private JToken FindHotel(string id)
        {
            return inventory["regions"].SelectMany(r => r["hotels"]).FirstOrDefault(h => (string)h["id"] == id);
        }

        /// <summary>
        /// Each hotel's rooms that hold every requested guest room; hotels with none are left out.
        /// </summary>
        private JObject Rates(JObject request, IEnumerable<JToken> hotels)
        {
            DateTime checkin = Day(request["checkin"]), checkout = Day(request["checkout"]);
            if (checkout <= checkin)
                throw new ArgumentException("checkout must be after checkin");
            JArray guests = (JArray)request["guests"];
            JArray found = new JArray();
            foreach (JToken hotel in hotels.Where(h => h != null))
            {
                JToken[] rooms = hotel["rooms"].ToArray();
                JArray rates = new JArray(Enumerable.Range(0, rooms.Length)
                    .Where(i => guests.All(g => (int)g["adults"] + (g["children"]?.Count() ?? 0) <= (int)rooms[i]["max_guests"]))
                    .Select(i => Rate(hotel, i, checkin, checkout, guests.Count)));
                if (rates.Count > 0)
                    found.Add(new JObject { ["id"] = hotel["id"], ["rates"] = rates });
            }
            return Result(new JObject { ["hotels"] = found, ["total_hotels"] = found.Count });
        }

        /// <summary>
        /// The rate of one room for the stay; nothing to pay until the free cancellation deadline,
        /// then the full price. The book_hash names hotel, room and stay.
        /// </summary>
        private JObject Rate(JToken hotel, int index, DateTime checkin, DateTime checkout, int roomCount)
        {
            JToken room = hotel["rooms"][index];
            int nights = (checkout - checkin).Days;
            decimal night = (decimal)room["price"] * roomCount, total = night * nights;
            string currency = (string)inventory["currency"];
            int? freeDays = (int?)room["free_cancellation_days"];
            string deadline = freeDays.HasValue ? checkin.AddDays(-freeDays.Value).ToString("yyyy-MM-ddTHH:mm:ss") : null;
            JArray policies = freeDays.HasValue
                ? new JArray(Policy(null, deadline, 0, currency), Policy(deadline, null, total, currency))
                : new JArray(Policy(null, null, total, currency));
            JArray taxes = new JArray(room["taxes"].Select(t => new JObject
            {
                ["amount"] = Money((decimal)t["amount"] * roomCount * nights),
                ["currency_code"] = currency,
                ["trans_key"] = t["trans_key"],
                ["included_by_supplier"] = t["included"]
            }));
            return new JObject
            {
                ["book_hash"] = string.Join("~", hotel["id"], index, Date(checkin), Date(checkout), roomCount),
                ["room_name"] = room["name"],
                ["meal"] = room["meal"],
                ["rate_price"] = Money(total),
                ["rate_currency"] = currency,
                ["daily_prices"] = new JArray(Enumerable.Repeat(Money(night), nights)),
                ["non_refundable"] = !freeDays.HasValue,
                ["cancellation_info"] = new JObject { ["free_cancellation_before"] = deadline, ["policies"] = policies },
                ["payment_options"] = new JObject { ["payment_types"] = new JArray(new JObject { ["tax_data"] = new JObject { ["taxes"] = taxes } }) }
            };
        }

        private static JObject Policy(string start, string end, decimal amount, string currency)
        {
            return new JObject { ["start_at"] = start, ["end_at"] = end, ["penalty"] = new JObject { ["amount"] = Money(amount), ["currency_code"] = currency } };
        }

        private static DateTime Day(JToken value)
        {
            return DateTime.ParseExact((string)value, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        private static string Date(DateTime day)
        {
            return day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        private static string Money(decimal amount)
        {
            return amount.ToString("0.00", CultureInfo.InvariantCulture);
        }

        private JObject Info(JObject request)
        {
            JToken hotel = FindHotel((string)request["id"]) ?? throw new ArgumentException("unknown hotel: " + request["id"]);
            return new JObject
            {
                ["data"] = new JObject { ["id"] = hotel["id"], ["name"] = hotel["name"], ["images"] = hotel["images"], ["amenity_groups"] = hotel["amenity_groups"] }
            };
        }

        private JObject Reserve(JObject request)
        {
            string partnerOrderId = (string)request["partner_order_id"];
            string[] hash = ((string)request["book_hash"] ?? string.Empty).Split('~');
            JToken hotel = hash.Length == 5 ? FindHotel(hash[0]) : null;
            if (hotel == null || !int.TryParse(hash[1], out int index) || index >= hotel["rooms"].Count())
                throw new ArgumentException("unknown book_hash: " + request["book_hash"]);
            lock (orders)
            {
                if (string.IsNullOrEmpty(partnerOrderId) || orders.ContainsKey(partnerOrderId))
                    throw new ArgumentException("partner_order_id missing or used: " + partnerOrderId);
                JObject order = new JObject
                {
                    ["partner_order_id"] = partnerOrderId,
                    ["account"] = request["account"],
                    ["order_id"] = ++lastOrderId,
                    ["status"] = "ok",
                    ["rate"] = Rate(hotel, index, Day(hash[2]), Day(hash[3]), int.Parse(hash[4]))
                };
                orders[partnerOrderId] = order;
                return Result(new JObject { ["partner_order_id"] = partnerOrderId, ["order_id"] = order["order_id"] });
            }
        }

        private JObject FindOrder(JObject request)
        {
            lock (orders)
                return orders.TryGetValue((string)request["partner_order_id"] ?? string.Empty, out JObject order) && (string)order["account"] == (string)request["account"]
                    ? order
                    : throw new ArgumentException("unknown order: " + request["partner_order_id"]);
        }

        private static JObject Status(JObject order)
        {
            return new JObject { ["status"] = order["status"], ["partner_order_id"] = order["partner_order_id"], ["order_id"] = order["order_id"] };
        }

        /// <summary>
        /// Cancels a kept order; what is payable is the penalty that applies today.
        /// </summary>
        private JObject Cancel(JObject request)
        {
            JObject order = FindOrder(request);
            lock (order)
            {
                if ((string)order["status"] == "cancelled")
                    throw new ArgumentException("order already cancelled: " + order["partner_order_id"]);
                order["status"] = "cancelled";
            }
            JToken rate = order["rate"];
            string deadline = (string)rate["cancellation_info"]["free_cancellation_before"];
            bool free = deadline != null && DateTime.Now < DateTime.Parse(deadline, CultureInfo.InvariantCulture);
            return Result(new JObject { ["success"] = true, ["amount_payable"] = free ? Money(0) : rate["rate_price"] });
        }
    }
}
