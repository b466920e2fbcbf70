/*
 * Watches five configured temperature probes once a minute. It locks the products in a probe's
 * areas when that probe's reading stays at or above its maximum for too long. Start reads each
 * probe's areas, maximum, offset and shutdown minutes from configuration, restores lock state from
 * the Products table, and launches RunMonitor on a long-running task. Stop cancels the shared
 * token that ends that loop. Each pass raises TemperatureThresholdExceeded while a probe is over
 * its limit and TemperatureLockoutTriggered after setting TempLock on the matching products. The
 * lock, check and reset methods keep the in-memory Locked flags and the database TempLock column
 * in step.
 */
using ConfigurationService;
using DatabaseService;
using DeviceService;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TemperatureMonitorService
{
    public class TemperatureMonitorService : iTemperatureMonitorService
    {
        private const string SERVICE_NAME = "Temperature Monitor Service";
        /// <summary>
        /// Raised once when a probe locks its areas, carrying a message that names the maximum and
        /// the affected area names.
        /// </summary>
        public event EventHandler<string> TemperatureLockoutTriggered;
        /// <summary>
        /// Raised on every pass where an unlocked probe with a nonzero maximum reads at or above
        /// it, including passes still inside the shutdown grace period.
        /// </summary>
        public event EventHandler<string> TemperatureThresholdExceeded;
        public List<TemperatureMonitor> TemperatureMonitors { get; private set; }
        /// <summary>
        /// Minutes between lines on the temperature log; compared against minutes since midnight in
        /// RunMonitor.
        /// </summary>
        private int TempLogInterval = 0;

        private readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly Logger temperatureLogger = LogManager.GetLogger("temperatureLogger");

        private readonly iDeviceService deviceService;
        private DeviceService.Devices.iSensorBoard sensorBoard;
        private readonly iConfigurationService configurationService;
        /// <summary>
        /// Created anew by each Start; cancelling it ends the RunMonitor loop and also cuts short
        /// the one-minute wait between passes.
        /// </summary>
        private CancellationTokenSource cts;
        private TaskScheduler scheduler;

        public TemperatureMonitorService(iDeviceService deviceService, iConfigurationService configurationService)
        {
            logger.Info("Temperature Monitor Service - Creating new instance and initializing Settings");
            this.deviceService = deviceService;
            this.configurationService = configurationService;

            TempLogInterval = configurationService.GetValue(SettingNames.TEMPERATURELOGINTERVAL, 0);
            // A configured value of zero or less falls back to 15 minutes, so the interval is
            // always positive.
            TempLogInterval = TempLogInterval > 0 ? TempLogInterval : 15;

            TemperatureMonitors = new List<TemperatureMonitor>();
            scheduler = TaskScheduler.Default;
        }

        /// <summary>
        /// Turns a comma-separated area list into trimmed names, so "A, B" gives "A" and "B"; null
        /// or empty input gives an empty list, and a doubled comma leaves an empty entry.
        /// </summary>
        private List<string> parseAreas(string areas)
        {
            List<string> results = new List<string>();
            try
            {
                if(!string.IsNullOrEmpty(areas))
                {
                    results = areas.Split(',').ToList();
                    results = results.Select(x => x.Trim()).ToList();
                }
            }
            catch(Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred parsing areas " + areas);
            }
            return results;
        }

        public void Start()
        {
            sensorBoard = deviceService.GetDevice<DeviceService.Devices.iSensorBoard>();
            cts = new CancellationTokenSource();


            // The list is replaced before the lock check below, because IsTempSensorLocked looks
            // probes up in TemperatureMonitors and must find these new instances.
            TemperatureMonitors = new List<TemperatureMonitor>()
            {
                new TemperatureMonitor(1)
                {
                    AreaNames = parseAreas(configurationService.GetValue(SettingNames.TEMPMONITOR_1_AREAS)),
                    Max = configurationService.GetValue(SettingNames.TEMPMONITOR_1_MAX, 0.0m),
                    Offset = configurationService.GetValue(SettingNames.TEMPMONITOR_1_OFFSET, 0.0m),
                    Shutdown = configurationService.GetValue(SettingNames.TEMPMONITOR_1_SHUTDOWN, 0)
                },
                new TemperatureMonitor(2)
                {
                    AreaNames = parseAreas(configurationService.GetValue(SettingNames.TEMPMONITOR_2_AREAS)),
                    Max = configurationService.GetValue(SettingNames.TEMPMONITOR_2_MAX, 0.0m),
                    Offset = configurationService.GetValue(SettingNames.TEMPMONITOR_2_OFFSET, 0.0m),
                    Shutdown = configurationService.GetValue(SettingNames.TEMPMONITOR_2_SHUTDOWN, 0)
                },
                new TemperatureMonitor(3)
                {
                    AreaNames = parseAreas(configurationService.GetValue(SettingNames.TEMPMONITOR_3_AREAS)),
                    Max = configurationService.GetValue(SettingNames.TEMPMONITOR_3_MAX, 0.0m),
                    Offset = configurationService.GetValue(SettingNames.TEMPMONITOR_3_OFFSET, 0.0m),
                    Shutdown = configurationService.GetValue(SettingNames.TEMPMONITOR_3_SHUTDOWN, 0)
                },
                new TemperatureMonitor(4)
                {
                    AreaNames = parseAreas(configurationService.GetValue(SettingNames.TEMPMONITOR_4_AREAS)),
                    Max = configurationService.GetValue(SettingNames.TEMPMONITOR_4_MAX, 0.0m),
                    Offset = configurationService.GetValue(SettingNames.TEMPMONITOR_4_OFFSET, 0.0m),
                    Shutdown = configurationService.GetValue(SettingNames.TEMPMONITOR_4_SHUTDOWN, 0)
                },
                new TemperatureMonitor(5)
                {
                    AreaNames = parseAreas(configurationService.GetValue(SettingNames.TEMPMONITOR_5_AREAS)),
                    Max = configurationService.GetValue(SettingNames.TEMPMONITOR_5_MAX, 0.0m),
                    Offset = configurationService.GetValue(SettingNames.TEMPMONITOR_5_OFFSET, 0.0m),
                    Shutdown = configurationService.GetValue(SettingNames.TEMPMONITOR_5_SHUTDOWN, 0)
                }
            };

            // Restores locks that earlier lockouts left in the database, for probes with both a
            // maximum and a shutdown time set.
            TemperatureMonitors.ForEach(x => { x.Locked = IsTempSensorLocked(x.Id); });

            // LongRunning asks the scheduler for a dedicated thread, since RunMonitor loops and
            // blocks until the token is cancelled.
            Task.Factory.StartNew(() => { RunMonitor(); }, cts.Token, TaskCreationOptions.LongRunning, scheduler);

        }

        public void Stop()
        {
            cts.Cancel();
        }

        /// <summary>
        /// Offsets are read from configuration on every call and keyed by probe id 1 to 5, not
        /// taken from the TemperatureMonitor objects. A null reading is treated as absent:
        /// RunMonitor skips the limit check for it and TempLogOutput writes OFF.
        /// </summary>
        public Dictionary<int, decimal?> GetTemperatures()
        {
            return sensorBoard.GetTemperatures(
                new Dictionary<int, decimal?>()
                {
                    { 1, configurationService.GetValue(SettingNames.TEMPMONITOR_1_OFFSET, 0.0m) },
                    { 2, configurationService.GetValue(SettingNames.TEMPMONITOR_2_OFFSET, 0.0m)},
                    { 3, configurationService.GetValue(SettingNames.TEMPMONITOR_3_OFFSET, 0.0m)},
                    { 4, configurationService.GetValue(SettingNames.TEMPMONITOR_4_OFFSET, 0.0m)},
                    { 5, configurationService.GetValue(SettingNames.TEMPMONITOR_5_OFFSET, 0.0m)}
                }
            );
        }

        /// <summary>
        /// Each pass reads all probes, compares each reading with its probe's limit, may lock
        /// areas, and may write a log line. It then waits one minute or until cancellation.
        /// </summary>
        public void RunMonitor()
        {

            while (!cts.IsCancellationRequested)
            {
                try
                {
                    Dictionary<int, decimal?> temps = GetTemperatures();

                    // iterate over each temperature read from the hardware
                    foreach (KeyValuePair<int, decimal?> temp in temps)
                    {
                        // Find the probe in the TemperatureMonitors list based on the Id
                        TemperatureMonitor tempProbe = TemperatureMonitors.Where(x => x.Id == temp.Key).FirstOrDefault();

                        // Only care if we have a temperature max set and you are not already locked
                        if (tempProbe != null && !tempProbe.Locked && tempProbe.Max != 0)
                        {
                            // if the temperature has exceeded the max
                            if (temp.Value != null && tempProbe.Max <= temp.Value)
                            {
                                logger.Warn(string.Format("{0} - Temperature Probe #{1} Max Temperature Value Exceeded - Max: {2}° Current: {3}°", 
                                    SERVICE_NAME, tempProbe.Id, tempProbe.Max, temp.Value));

                                TemperatureThresholdExceeded?.Invoke(this, string.Format("Temperature Probe #{0} Max Temperature Value Exceeded - Max: {1}° Current: {2}°",
                                    tempProbe.Id, tempProbe.Max, temp.Value));

                                // Only wait for the shutdown time when the shutdown property is 1 or greater
                                if (tempProbe.Shutdown > 0)
                                {
                                    // Calculate the time when this timer should elapse/fire. So if it is 1 (min) and first temp threshold was exceeded at 12:00pm it will shutdown at 12:01pm provide temp probe reports a consistent bad temp
                                    if (tempProbe.TempThreshold.AddMinutes(tempProbe.Shutdown) >= DateTime.Now)
                                    {
                                        // Still inside the grace period, so the TempThreshold
                                        // reset below is skipped and the time of the last in-range
                                        // reading is kept. Example: last good reading at 12:00
                                        // with Shutdown 2 keeps skipping through 12:02 and locks
                                        // on the first over-limit pass after that.
                                        continue;
                                    }
                                }

                                logger.Error(string.Format("{0} - Max Temperature ({1})° Exceeded shutdown time limit for {2}", 
                                    SERVICE_NAME, tempProbe.Max, string.Join(", ", tempProbe.AreaNames)));

                                // Sets TempLock on every product whose Area is one of this probe's
                                // area names, then saves before the in-memory flag is set.
                                using (EfDbContext dbContext = new EfDbContext())
                                {
                                    dbContext.Products.Where(x => tempProbe.AreaNames.Contains(x.Area)).ToList().ForEach(x => { x.TempLock = true; });
                                    dbContext.SaveChanges();
                                }
                                // Later passes skip the limit check for a locked probe until a
                                // reset clears this flag.
                                tempProbe.Locked = true;
                                TemperatureLockoutTriggered?.Invoke(this, string.Format("Max Temperature ({0})° Exceeded shutdown time limit for {1}", tempProbe.Max, string.Join(", ", tempProbe.AreaNames)));

                                // Skips the TempThreshold update for this pass.
                                continue;
                            }
                        }

                        // If the temperature is okay, then set the temp threshold to now
                        tempProbe.TempThreshold = DateTime.Now;
                    }

                    // We want to check if the current time is perfectly divisible by the temp log interval, so if the log interval is 5 minutes (meaning log the temp every 5 minutes) only check to log if it's 12:05PM, 12:10PM, etc...
                    if (TempLogInterval > 0)
                    {
                        // Minutes since midnight divisible by the interval: with 15, 14:30 gives
                        // 870, and 870 % 15 is 0, so a line is logged.
                        if ((DateTime.Now.Hour * 60 + DateTime.Now.Minute) % TempLogInterval == 0)
                        {
                            temperatureLogger.Info(TempLogOutput(temps));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure is logged and the loop still waits and runs again, so one bad read
                    // or database error doesn't end monitoring.
                    logger.Error(ex, "Temperature Monitor Service - RunMonitor - An unhandled exception has occurred");
                }

                // Wait one minute to check temps
                cts.Token.WaitHandle.WaitOne(new TimeSpan(0, 1, 0)); 
            }
        }

        /// <summary>
        /// Builds one line such as "Current Temperatures T1: 72.5°F T2: OFF ", in the dictionary's
        /// enumeration order, with a trailing space.
        /// </summary>
        public string TempLogOutput(Dictionary<int, decimal?> temps)
        {
            string output = "Current Temperatures ";
            string temp = string.Empty;

            foreach(var item in temps)
            {
                temp = item.Value != null ? item.Value.ToString() + "°F" : "OFF";
                output += string.Format("T{0}: {1} ", item.Key, temp);
            }

            return output;
        }

        /// <summary>
        /// An unknown id returns false. A probe with a zero maximum or zero shutdown time only
        /// reports its in-memory flag.
        /// </summary>
        public bool IsTempSensorLocked(int id)
        {
            bool tempLocked = false;

            // Find the probe in the TemperatureMonitors list based on the Id
            TemperatureMonitor tempProbe = TemperatureMonitors.Where(x => x.Id == id).FirstOrDefault();
            if (tempProbe != null)
            {
                // If it's locked return true
                if (tempProbe.Locked)
                {
                    tempLocked = true;
                }
                // If it's not locked, check if product is locked - should only happen once on service startup to determine if a temp lockout occurred in the past
                else if (tempProbe.Max > 0 && tempProbe.Shutdown > 0)
                {
                    using (EfDbContext dbContext = new EfDbContext())
                    {
                        // A true result is cached in Locked so later calls skip the query; a false
                        // result leaves the database to be queried again next time.
                        tempProbe.Locked = tempLocked = dbContext.Products.Where(x => tempProbe.AreaNames.Contains(x.Area) && x.TempLock == true).Any();
                    }
                }
            }
            return tempLocked;
         }
        /// <summary>
        /// Clears TempLock on the probe's area products and saves before clearing the in-memory
        /// flag, so if the database step throws, the probe stays locked.
        /// </summary>
        public void ResetTempSensorLock(int id)
        {
            try
            {
                // Find the probe in the TemperatureMonitors list based on the Id
                TemperatureMonitor tempProbe = TemperatureMonitors.Where(x => x.Id == id).FirstOrDefault();
                if (tempProbe != null)
                {
                    using (EfDbContext dbContext = new EfDbContext())
                    {
                        dbContext.Products.Where(x => tempProbe.AreaNames.Contains(x.Area)).ToList().ForEach(x => { x.TempLock = false; });
                        dbContext.SaveChanges();
                    }
                    tempProbe.Locked = false;

                    logger.Info("Temperature Monitor Service - ResetTempSensorLock - Resetting locks on " + string.Join(", ", tempProbe.AreaNames));
                }
                else
                {
                    logger.Error(string.Format("{0} - ResetTempSensorLock - No Temperature Probe exists with Id: {1}", SERVICE_NAME, id));
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Temperature Monitor Service - ResetTempSensorLock - An unhandled Exception has occurred");
            }
        }
        /// <summary>
        /// Clears every probe's flag and TempLock on every product, including products in areas
        /// that no probe names.
        /// </summary>
        public void ResetAllTempLocks()
        {
            try
            {
                using (EfDbContext dbContext = new EfDbContext())
                {
                    // Set all the internal bool Locks to false
                    TemperatureMonitors.ForEach(x => { x.Locked = false; });

                    // Iterate are all products and set the by db TempLock column as well
                    dbContext.Products.ToList().ForEach(x => { x.TempLock = false; });
                    // The in-memory flags are already cleared before this save, so if it throws,
                    // probes read as unlocked while products keep TempLock in the database.
                    dbContext.SaveChanges();
                }

                logger.Info("Temperature Monitor Service - ResetAllTempLocks - Resetting all Temperature locks on Products");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Temperature Monitor Service - ResetAllTempLocks - An unhandled exception has occurred");
            }
        }

    }

    /// <summary>
    /// Settings and runtime state for one probe, matched to sensor readings by Id.
    /// </summary>
    public class TemperatureMonitor
    {
        public int Id { get; set; }
        /// <summary>
        /// Filled by Start, but GetTemperatures reads offsets from configuration and does not use
        /// this property.
        /// </summary>
        public decimal Offset { get; set; }
        /// <summary>
        /// A Max of zero turns limit checking off for the probe; a reading equal to Max counts as
        /// exceeded.
        /// </summary>
        public decimal Max { get; set; }
        /// <summary>
        /// Minutes an over-limit reading may persist before lockout; zero or less locks on the
        /// first over-limit reading.
        /// </summary>
        public int Shutdown { get; set; }
        /// <summary>
        /// Time of the last pass where the probe was not over its limit, starting at construction;
        /// the shutdown grace period is measured from it.
        /// </summary>
        public DateTime TempThreshold { get; set; }
        public bool Locked { get; set; }
        public List<string> AreaNames { get; set; }

        public TemperatureMonitor(int id)
        {
            Id = id;
            AreaNames = new List<string>();
            TempThreshold = DateTime.Now;
        }
    }
}
