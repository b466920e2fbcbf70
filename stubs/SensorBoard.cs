// Stands in for the sensor board hardware: each probe's raw temperature is read from a text file
// of id=value lines, afresh at every call, so that a reading can be changed while the program runs.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DeviceService.Devices
{
    public class SensorBoard : iSensorBoard
    {
        private readonly string path;

        public SensorBoard(string path)
        {
            this.path = path;
        }

        public Dictionary<int, decimal?> GetTemperatures(Dictionary<int, decimal?> offsets)
        {
            Dictionary<int, decimal> readings = File.ReadAllLines(path)
                .Select(x => x.Split('='))
                .Where(x => x.Length == 2)
                .ToDictionary(x => int.Parse(x[0]), x => decimal.Parse(x[1], CultureInfo.InvariantCulture));

            return offsets.ToDictionary(x => x.Key, x => readings.ContainsKey(x.Key) ? readings[x.Key] + x.Value : null);
        }
    }
}
