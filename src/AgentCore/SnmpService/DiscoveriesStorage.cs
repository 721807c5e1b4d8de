/*
 * Keeps discovered printers and page counter readings in one LiteDB file. Discovery upserts
 * printers and polling appends readings for them. Reporting takes the unsent readings and flags
 * them as sent once the server has accepted them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LiteDB;

namespace AgentCore.SnmpService
{
    public class DiscoveredPrinter
    {
        /// <summary>
        /// The address is the key, so rediscovering a printer replaces its description instead of
        /// adding a duplicate.
        /// </summary>
        [BsonId]
        public string Address { get; set; }
        public string Description { get; set; }
    }

    public class PageCounterReading
    {
        /// <summary>
        /// LiteDB assigns this on Insert and uses it to match rows in Update.
        /// </summary>
        public int Id { get; set; }
        public string Printer { get; set; }
        public long Count { get; set; }
        public DateTime TakenAt { get; set; }
        public bool Sent { get; set; }
    }

    public interface IDiscoveriesStorage
    {
        int GetAllDiscoveredPrintersCount();
        List<DiscoveredPrinter> GetAllDiscoveredPrinters();
        void SavePrinter(DiscoveredPrinter printer);
        void AddReading(PageCounterReading reading);
        List<PageCounterReading> GetUnsentReadings();
        void MarkSent(List<PageCounterReading> readings);
    }

    // Not IDisposable: the container would dispose it after each request, as Startup makes it transient.
    public class DiscoveriesStorage : IDiscoveriesStorage
    {
        private readonly LiteDatabase _database;

        public DiscoveriesStorage(string filePath)
        {
            _database = new LiteDatabase(filePath);
        }

        private ILiteCollection<DiscoveredPrinter> Printers => _database.GetCollection<DiscoveredPrinter>("printers");

        private ILiteCollection<PageCounterReading> Readings => _database.GetCollection<PageCounterReading>("readings");

        public int GetAllDiscoveredPrintersCount() => Printers.Count();

        public List<DiscoveredPrinter> GetAllDiscoveredPrinters() => Printers.FindAll().ToList();

        public void SavePrinter(DiscoveredPrinter printer) => Printers.Upsert(printer);

        public void AddReading(PageCounterReading reading) => Readings.Insert(reading);

        public List<PageCounterReading> GetUnsentReadings() => Readings.Find(reading => !reading.Sent).ToList();

        /// <summary>
        /// The flags are set on the given objects before updating, so the caller's list also shows
        /// them as sent; each row is matched by Id.
        /// </summary>
        public void MarkSent(List<PageCounterReading> readings)
        {
            readings.ForEach(reading => reading.Sent = true);
            Readings.Update(readings);
        }

        public void Close()
        {
            _database.Dispose();
        }
    }
}
