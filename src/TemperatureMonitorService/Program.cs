/*
 * Creates the database if it is absent, then wires configuration from appsettings.json in the
 * application's base directory and a sensor board reading sensors.txt into the monitoring service.
 * It prints that service's threshold and lockout messages to the console and starts it. A console
 * loop then handles commands until input ends or "quit" is typed, after which the service is
 * stopped.
 */
using ConfigurationService;
using DatabaseService;
using DeviceService;
using DeviceService.Devices;
using System;
using System.IO;

namespace TemperatureMonitorService
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // EnsureCreated builds the schema only when the database doesn't exist yet. An
            // existing file, with its stored locks, is kept as it is.
            using (EfDbContext dbContext = new EfDbContext())
            {
                dbContext.Database.EnsureCreated();
            }

            iConfigurationService configurationService = new ConfigurationService.ConfigurationService(Path.Combine(AppContext.BaseDirectory, "appsettings.json"));
            // "sensors.txt" is a relative path, so it resolves against the current working
            // directory, unlike the settings file.
            iDeviceService deviceService = new DeviceService.DeviceService(new SensorBoard("sensors.txt"));
            TemperatureMonitorService service = new TemperatureMonitorService(deviceService, configurationService);
            service.TemperatureThresholdExceeded += (sender, message) => Console.WriteLine(message);
            service.TemperatureLockoutTriggered += (sender, message) => Console.WriteLine(message);
            service.Start();

            string line;
            while ((line = Console.ReadLine()) != null && line != "quit")
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                int id = 0;
                // A two-word command needs a numeric second word. "reset 3" gives id 3, while
                // "reset x" or a bare "locked" falls through to the help text.
                bool hasId = words.Length == 2 && int.TryParse(words[1], out id);
                if (line == "temps")
                {
                    Console.WriteLine(service.TempLogOutput(service.GetTemperatures()));
                }
                else if (line == "monitors")
                {
                    foreach (TemperatureMonitor monitor in service.TemperatureMonitors)
                    {
                        Console.WriteLine(string.Format("Probe #{0} - Max: {1}° Shutdown: {2} min Areas: {3} Locked: {4}",
                            monitor.Id, monitor.Max, monitor.Shutdown, string.Join(", ", monitor.AreaNames), monitor.Locked));
                    }
                }
                else if (hasId && words[0] == "locked")
                {
                    Console.WriteLine(service.IsTempSensorLocked(id));
                }
                else if (line == "reset all")
                {
                    service.ResetAllTempLocks();
                }
                else if (hasId && words[0] == "reset")
                {
                    service.ResetTempSensorLock(id);
                }
                else
                {
                    Console.WriteLine("Commands: temps, monitors, locked N, reset N, reset all, quit");
                }
            }

            service.Stop();
        }
    }
}
