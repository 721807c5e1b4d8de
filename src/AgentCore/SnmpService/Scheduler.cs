/*
 * Runs the agent's three periodic jobs. A Scheduler drives one job on a timer and keeps its run
 * times and status. RestartWhenLocationsSettingsChanges swaps in a new Scheduler each time the
 * configuration manager reports changed location settings, taking the interval and job from that
 * location. The discovery subclass scans the location's address ranges for printers, and the
 * polling subclass reads the page counter of every stored printer.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using AgentCore.SnmpService.Manager;
using log4net;

namespace AgentCore.SnmpService
{
    // Runs a job now and on every interval; the text that the job returns is its status.
    public class Scheduler : IDisposable
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(Scheduler));
        private readonly TimeSpan _interval;
        private readonly Func<string> _job;
        private readonly object _lock = new object();
        private Timer _timer;

        public Scheduler(TimeSpan interval, Func<string> job, string status)
        {
            _interval = interval;
            _job = job;
            Status = status;
        }

        public bool IsRunning { get; private set; }
        public DateTime? NextRunAt { get; private set; }
        public DateTime? PreviousRunAt { get; private set; }
        public bool PreviousRunSucceeded { get; private set; }
        public DateTime? LastSuccessAt { get; private set; }
        public string Status { get; private set; }

        public Scheduler GetStatus() => this;

        public void Start()
        {
            NextRunAt = DateTime.UtcNow;
            // A due time of zero runs the job at once on a thread pool thread, and then again
            // every interval.
            _timer = new Timer(_ => Run(), null, TimeSpan.Zero, _interval);
        }

        public void Dispose()
        {
            _timer?.Dispose();
        }

        private void Run()
        {
            // A tick that arrives while the previous run still holds the lock is dropped rather
            // than queued, so runs of one Scheduler never overlap.
            if (!Monitor.TryEnter(_lock))
            {
                return;
            }
            try
            {
                IsRunning = true;
                PreviousRunAt = DateTime.UtcNow;
                // This is derived from the start of the run. With a 3 second interval, NextRunAt
                // minus PreviousRunAt is exactly 3 seconds.
                NextRunAt = PreviousRunAt + _interval;
                Status = _job();
                PreviousRunSucceeded = true;
                LastSuccessAt = PreviousRunAt;
            }
            catch (Exception e)
            {
                _log.Error("Scheduled job failed", e);
                PreviousRunSucceeded = false;
                // LastSuccessAt stays at the last good run.
                Status = "Failed: " + e.Message;
            }
            finally
            {
                IsRunning = false;
                Monitor.Exit(_lock);
            }
        }
    }

    public abstract class RestartWhenLocationsSettingsChanges
    {
        private readonly IConfigManager _configManager;
        private readonly Func<Location, int> _intervalSecondsOf;
        private readonly Func<Location, string> _job;
        /// <summary>
        /// This placeholder is never started; it gives GetCurrent a status to show before the first
        /// location loads.
        /// </summary>
        private Scheduler _current = new Scheduler(TimeSpan.Zero, null, "Not running: no location is loaded");

        protected RestartWhenLocationsSettingsChanges(IConfigManager configManager, Func<Location, int> intervalSecondsOf, Func<Location, string> job)
        {
            _configManager = configManager;
            _intervalSecondsOf = intervalSecondsOf;
            _job = job;
        }

        public Scheduler GetCurrent() => _current;

        /// <summary>
        /// Start only subscribes; no job runs until LocationSettingsChanged fires.
        /// </summary>
        public void Start()
        {
            _configManager.LocationSettingsChanged += Restart;
        }

        public void Stop()
        {
            _configManager.LocationSettingsChanged -= Restart;
            _current.Dispose();
        }

        private void Restart()
        {
            var location = _configManager.Location;
            _current.Dispose();
            // The job captures this location, so a later reload reaches a running job only by
            // restarting it. A DiscoveryIntervalSeconds of 3 gives a timer that ticks every 3
            // seconds.
            _current = new Scheduler(TimeSpan.FromSeconds(_intervalSecondsOf(location)), () => _job(location), "Starting");
            _current.Start();
        }
    }

    public class RestartDiscoveryWhenLocationsSettingsChanges : RestartWhenLocationsSettingsChanges
    {
        public RestartDiscoveryWhenLocationsSettingsChanges(IConfigManager configManager, SnmpClient snmpClient, IDiscoveriesStorage discoveriesStorage)
            : base(configManager, location => location.DiscoveryIntervalSeconds, location => Discover(location, snmpClient, discoveriesStorage))
        {
        }

        public static IEnumerable<string> AddressesIn(string ipRanges)
        {
            var bytes = new byte[4];
            // Null or empty ranges yield no addresses, and blank entries between commas are
            // skipped.
            foreach (var range in (ipRanges ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var ends = range.Split('-');
                for (long address = ToNumber(ends[0]), last = ToNumber(ends[^1]); address <= last; address++)
                {
                    BinaryPrimitives.WriteUInt32BigEndian(bytes, (uint)address);
                    yield return new IPAddress(bytes).ToString();
                }
            }
        }

        private static string Discover(Location location, SnmpClient snmpClient, IDiscoveriesStorage discoveriesStorage)
        {
            var found = 0;
            foreach (var address in AddressesIn(location.IpRanges))
            {
                var values = snmpClient.Get(address, SnmpClient.SysDescr, SnmpClient.PageCounter);
                // A host counts only when its page counter parses as a number, so a device that
                // answers with a description alone is not saved.
                if (values != null && long.TryParse(values[1], out _))
                {
                    discoveriesStorage.SavePrinter(new DiscoveredPrinter { Address = address, Description = values[0] });
                    found++;
                }
            }
            return $"Found {found} printers";
        }

        /// <summary>
        /// Big-endian order makes numeric order match address order.
        /// </summary>
        private static long ToNumber(string address) => BinaryPrimitives.ReadUInt32BigEndian(IPAddress.Parse(address.Trim()).GetAddressBytes());
    }

    public class RestartPollingWhenLocationsSettingsChanges : RestartWhenLocationsSettingsChanges
    {
        public RestartPollingWhenLocationsSettingsChanges(IConfigManager configManager, SnmpClient snmpClient, IDiscoveriesStorage discoveriesStorage)
            : base(configManager, location => location.PollingIntervalSeconds, location => Poll(snmpClient, discoveriesStorage))
        {
        }

        private static string Poll(SnmpClient snmpClient, IDiscoveriesStorage discoveriesStorage)
        {
            // Only printers already found by discovery are polled.
            var printers = discoveriesStorage.GetAllDiscoveredPrinters();
            var polled = 0;
            foreach (var printer in printers)
            {
                var values = snmpClient.Get(printer.Address, SnmpClient.PageCounter);
                // A printer that does not answer is skipped, and no reading is stored for it.
                if (values != null && long.TryParse(values[0], out var count))
                {
                    // Readings start unsent, ready for ReportsSender to pick up.
                    discoveriesStorage.AddReading(new PageCounterReading { Printer = printer.Address, Count = count, TakenAt = DateTime.UtcNow });
                    polled++;
                }
            }
            return $"Polled {polled} of {printers.Count} printers";
        }
    }
}
