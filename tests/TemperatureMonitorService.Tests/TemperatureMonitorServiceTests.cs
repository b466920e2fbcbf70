/*
 * xUnit tests that build a TemperatureMonitorService over real files in a fresh temp folder: JSON
 * settings, a sensors.txt of id=value readings, and a SQLite database seeded with products. They
 * check lockout when a probe's maximum is exceeded, continued monitoring after an unparsable
 * reading, offsets and formatted output, restoring and clearing stored locks, and typed
 * configuration lookups with defaults. xUnit creates a new class instance for each test, so each
 * test gets its own folder.
 */
using ConfigurationService;
using DatabaseService;
using DeviceService.Devices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace TemperatureMonitorService.Tests
{
    // One class, so that the tests sharing EfDbContext.ConnectionString never run in parallel
    public class TemperatureMonitorServiceTests
    {
        /// <summary>
        /// Unique per test instance, so the files and databases of different tests never collide.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        /// <summary>
        /// Must run before any other database access in a test, because it repoints the static
        /// connection string that every later EfDbContext uses, including the one in Locks().
        /// </summary>
        private TemperatureMonitorService CreateService(string settings, string readings, params Product[] products)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "settings.json"), settings);
            File.WriteAllText(Path.Combine(folder, "sensors.txt"), readings);
            EfDbContext.ConnectionString = "Data Source=" + Path.Combine(folder, "test.db");
            using (EfDbContext dbContext = new EfDbContext())
            {
                dbContext.Database.EnsureCreated();
                dbContext.Products.AddRange(products);
                dbContext.SaveChanges();
            }

            return new TemperatureMonitorService(
                new DeviceService.DeviceService(new SensorBoard(Path.Combine(folder, "sensors.txt"))),
                new ConfigurationService.ConfigurationService(Path.Combine(folder, "settings.json")));
        }

        /// <summary>
        /// Reads the current lock flags keyed by area. A duplicate area name would make
        /// ToDictionary throw.
        /// </summary>
        private static Dictionary<string, bool> Locks()
        {
            using (EfDbContext dbContext = new EfDbContext())
            {
                return dbContext.Products.ToDictionary(x => x.Area, x => x.TempLock);
            }
        }

        /// <summary>
        /// Two probes with one area each, a maximum of 90 and a shutdown delay of 5. Tests pair
        /// these settings with readings of 20, so any lock observed comes from the database.
        /// </summary>
        private const string LockedAreasSettings = @"{
            ""TEMPMONITOR_1_AREAS"": ""A"", ""TEMPMONITOR_1_MAX"": 90, ""TEMPMONITOR_1_SHUTDOWN"": 5,
            ""TEMPMONITOR_2_AREAS"": ""B"", ""TEMPMONITOR_2_MAX"": 90, ""TEMPMONITOR_2_SHUTDOWN"": 5 }";

        private static Product[] LockedAreas()
        {
            return new[] { new Product { Area = "A", TempLock = true }, new Product { Area = "B", TempLock = true } };
        }

        [Fact]
        public void Start_LocksAreasOfProbeOverMax_AndWaitsForShutdownDelay()
        {
            // Probe 1 reads exactly 90 with a shutdown of 0, and probe 2 reads 95 but must wait 5.
            // Probe 3 reads 89, and probe 4 reads 61 against a maximum of 60.5 but has no product
            // row for area E. Only A and B are expected to end up locked.
            TemperatureMonitorService service = CreateService(@"{
                ""TEMPMONITOR_1_AREAS"": ""A, B"", ""TEMPMONITOR_1_MAX"": 90, ""TEMPMONITOR_1_SHUTDOWN"": 0,
                ""TEMPMONITOR_2_AREAS"": ""C"", ""TEMPMONITOR_2_MAX"": 90, ""TEMPMONITOR_2_SHUTDOWN"": 5,
                ""TEMPMONITOR_3_AREAS"": ""D"", ""TEMPMONITOR_3_MAX"": 90,
                ""TEMPMONITOR_4_AREAS"": ""E"", ""TEMPMONITOR_4_MAX"": 60.5, ""TEMPMONITOR_4_SHUTDOWN"": 5 }",
                "1=90\n2=95\n3=89\n4=61",
                new Product { Area = "A" }, new Product { Area = "B" }, new Product { Area = "C" }, new Product { Area = "D" });
            string lockout = null;
            // One signal per threshold event, three expected. Wait returns false if they don't
            // arrive within ten seconds.
            CountdownEvent exceeded = new CountdownEvent(3);
            service.TemperatureLockoutTriggered += (sender, message) => lockout = message;
            service.TemperatureThresholdExceeded += (sender, message) => exceeded.Signal();

            service.Start();
            Assert.True(exceeded.Wait(10000));
            service.Stop();

            Assert.Equal("Max Temperature (90)° Exceeded shutdown time limit for A, B", lockout);
            Assert.Equal(new Dictionary<string, bool> { { "A", true }, { "B", true }, { "C", false }, { "D", false } }, Locks());
            // Only probe 1's monitor should report locked, because probe 2 is still inside its
            // delay and probe 3 is under its maximum.
            Assert.Equal(new[] { true, false, false }, service.TemperatureMonitors.Take(3).Select(x => x.Locked));
        }

        [Fact]
        public void Start_KeepsMonitoringAfterAFailedReading()
        {
            // "1=abc" makes decimal.Parse throw in the sensor board. The test then writes a
            // reading over the maximum and waits up to 70 seconds for a lockout, which only
            // arrives if polling survived the failure.
            TemperatureMonitorService service = CreateService(@"{ ""TEMPMONITOR_1_AREAS"": ""A"", ""TEMPMONITOR_1_MAX"": 90 }", "1=abc",
                new Product { Area = "A" });
            ManualResetEventSlim locked = new ManualResetEventSlim();
            service.TemperatureLockoutTriggered += (sender, message) => locked.Set();

            service.Start();
            Thread.Sleep(2000);
            File.WriteAllText(Path.Combine(folder, "sensors.txt"), "1=95");
            bool lockedAfterNextReading = locked.Wait(70000);
            service.Stop();

            Assert.True(lockedAfterNextReading);
        }

        [Fact]
        public void GetTemperatures_AddsOffsets_AndMissingReadingShowsOff()
        {
            // Only probe 1 has an offset: 70 + 1.5 = 71.5. Probes 2, 4 and 5 have no line in
            // sensors.txt, so they read null and print as OFF, and 60 prints with one decimal
            // place.
            TemperatureMonitorService service = CreateService(@"{ ""TEMPMONITOR_1_OFFSET"": 1.5 }", "1=70\n3=60");

            service.Start();
            Dictionary<int, decimal?> temps = service.GetTemperatures();
            service.Stop();

            Assert.Equal(new decimal?[] { 71.5m, null, 60m, null, null }, temps.Values);
            Assert.Equal(1.5m, service.TemperatureMonitors[0].Offset);
            Assert.Equal("Current Temperatures T1: 71.5°F T2: OFF T3: 60.0°F T4: OFF T5: OFF ", service.TempLogOutput(temps));
        }

        [Fact]
        public void Start_RestoresStoredLocks()
        {
            // Only area A is stored as locked, so after a start probe 1 reports locked and probe 2
            // does not, even though both read well under the maximum.
            TemperatureMonitorService service = CreateService(LockedAreasSettings, "1=20\n2=20",
                new Product { Area = "A", TempLock = true }, new Product { Area = "B" });

            service.Start();
            service.Stop();

            Assert.True(service.IsTempSensorLocked(1));
            Assert.False(service.IsTempSensorLocked(2));
        }

        [Fact]
        public void ResetTempSensorLock_ClearsOnlyThatProbesAreas()
        {
            TemperatureMonitorService service = CreateService(LockedAreasSettings, "1=20\n2=20", LockedAreas());
            service.Start();
            service.Stop();

            // Id 99 matches no probe and must leave the remaining lock on B untouched.
            service.ResetTempSensorLock(1);
            service.ResetTempSensorLock(99);

            Assert.Equal(new Dictionary<string, bool> { { "A", false }, { "B", true } }, Locks());
            Assert.Equal(new[] { false, true }, service.TemperatureMonitors.Take(2).Select(x => x.Locked));
        }

        [Fact]
        public void ResetAllTempLocks_ClearsEveryLock()
        {
            TemperatureMonitorService service = CreateService(LockedAreasSettings, "1=20\n2=20", LockedAreas());
            service.Start();
            service.Stop();

            // Called after Stop, and still expected to clear both the database rows and every
            // monitor's flag.
            service.ResetAllTempLocks();

            Assert.Equal(new Dictionary<string, bool> { { "A", false }, { "B", false } }, Locks());
            Assert.All(service.TemperatureMonitors, x => Assert.False(x.Locked));
        }

        [Fact]
        public void ConfigurationService_MissingOrUnconvertibleValueGivesDefault()
        {
            // Uses no database, so it leaves the static connection string alone.
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "settings.json"), @"{ ""TEMPMONITOR_1_OFFSET"": 1.5 }");
            ConfigurationService.ConfigurationService configurationService = new ConfigurationService.ConfigurationService(Path.Combine(folder, "settings.json"));

            Assert.Equal(1.5m, configurationService.GetValue(SettingNames.TEMPMONITOR_1_OFFSET, 0.0m));
            // "1.5" cannot convert to int, so the default 7 comes back. MAX is absent from the
            // file and also yields 7.
            Assert.Equal(7, configurationService.GetValue(SettingNames.TEMPMONITOR_1_OFFSET, 7));
            Assert.Equal(7, configurationService.GetValue(SettingNames.TEMPMONITOR_1_MAX, 7));
        }
    }
}
