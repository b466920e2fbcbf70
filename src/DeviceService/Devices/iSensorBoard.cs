/*
 * Reads one temperature per probe id key, applying that key's offset.
 */
using System.Collections.Generic;

namespace DeviceService.Devices
{
    public interface iSensorBoard
    {
        Dictionary<int, decimal?> GetTemperatures(Dictionary<int, decimal?> offsets);
    }
}
