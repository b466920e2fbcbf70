/*
 * Returns the first device passed at construction that has the requested type, or the type's
 * default if none matches.
 */
using System.Linq;

namespace DeviceService
{
    public class DeviceService : iDeviceService
    {
        private readonly object[] devices;

        public DeviceService(params object[] devices)
        {
            this.devices = devices;
        }

        public T GetDevice<T>()
        {
            return devices.OfType<T>().FirstOrDefault();
        }
    }
}
