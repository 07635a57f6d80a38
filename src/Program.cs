/*
 * Runs one request from the command line: it checks the command word and the file, deserializes
 * the file into that command's request type with XmlSerializer, calls the matching method of a new
 * RateHawk adapter, and writes the reply to standard output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using Core;
using HotelSources;

namespace HotelBookingEngine
{
    /// <summary>
    /// The start: mono HotelBookingEngine.exe &lt;command&gt; &lt;request.xml&gt; runs one request through the
    /// RateHawk adapter and prints its reply.
    /// </summary>
    public static class Program
    {
        private static readonly string[] commands = { "search", "price", "hotelcodes", "book", "cancel" };

        public static int Main(string[] args)
        {
            // A wrong argument count, an unknown or differently cased command, or a missing file
            // prints the usage and returns 1 before any adapter is built.
            if (args.Length != 2 || !commands.Contains(args[0]) || !File.Exists(args[1]))
            {
                Console.Error.WriteLine("usage: mono HotelBookingEngine.exe search|price|hotelcodes|book|cancel <request.xml>");
                return 1;
            }
            IHotel hotel = new RateHawk();
            switch (args[0])
            {
                case "search":
                    HotelSearchRS response = new HotelSearchRS { HotelStays = new List<HotelStay>(), Filter = new FilterType() };
                    hotel.Search(Read<HotelSearchRQ>(args[1]), ref response);
                    Console.WriteLine(Common.Serialize(response));
                    // The adapter saves a search's reply in a background task, read back when a meal type narrows
                    // the search: let it finish before the process ends.
                    int available, workers, io;
                    ThreadPool.GetMaxThreads(out workers, out io);
                    // Available workers equal the maximum only when no pool work item of any kind
                    // is running. The loop therefore polls every 50 ms until the background save
                    // and anything else queued have finished, and a work item that never ends
                    // keeps the process alive.
                    do
                    {
                        Thread.Sleep(50);
                        ThreadPool.GetAvailableThreads(out available, out io);
                    } while (available < workers);
                    break;
                case "price":
                    HotelSearchRQ priceRequest = Read<HotelSearchRQ>(args[1]);
                    Console.WriteLine(hotel.Price(priceRequest, priceRequest.Request.HotelRef.HotelId));
                    break;
                case "hotelcodes":
                    // IHotel has no hotel-code method, hence the cast to the concrete adapter.
                    foreach (string id in ((RateHawk)hotel).GetRateHawkHotelCode(Read<HotelSearchRQ>(args[1])))
                        Console.WriteLine(id);
                    break;
                case "book":
                    Console.WriteLine(hotel.Book(Read<HotelBookRQ>(args[1])));
                    break;
                case "cancel":
                    Console.WriteLine(hotel.CancelBookingRQRS(Read<HotelCancelRQRS>(args[1])));
                    break;
            }
            return 0;
        }

        private static T Read<T>(string path)
        {
            // A file that does not fit T's XML makes Deserialize throw InvalidOperationException;
            // nothing here catches it, so the process ends with that exception.
            using (StreamReader reader = File.OpenText(path))
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }
    }
}
