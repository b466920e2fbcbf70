/*
 * Contract through which callers start and stop temperature monitoring, read probe temperatures,
 * check or clear lockouts, and subscribe to threshold and lockout messages.
 */
using System;
using System.Collections.Generic;

namespace TemperatureMonitorService
{
    public interface iTemperatureMonitorService
    {
        event EventHandler<string> TemperatureLockoutTriggered;
        event EventHandler<string> TemperatureThresholdExceeded;

        List<TemperatureMonitor> TemperatureMonitors { get; }
        Dictionary<int, decimal?> GetTemperatures();
        void ResetAllTempLocks();
        void ResetTempSensorLock(int id);
        bool IsTempSensorLocked(int id);
        void Start();
        void Stop();
    }
}
