/*
 * Holds a device's cross-section area; SetArea passes a new area to the device's port.
 */
using milador.evvodor.connection.model;

namespace milador.evvodor.connection.model
{
    public class CrossSection
    {
        public CrossSection(Device device, double area)
        {
            Device = device;
            Area = area;
        }

        public Device Device { get; private set; }
        public double Area { get; private set; }

        public void SetArea(double newArea)
        {
            var port = Device.Port;
            if (port != null)
            {
                port.SetCrossSection(Device, newArea);
                // Set only after the port call, so without a port Area keeps its old value.
                Area = newArea;
            }
        }
    }
}
