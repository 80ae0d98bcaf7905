/*
 * Holds one probe's cable length on a device; SetCableLength sends the new length through the
 * device port and updates CableLength only when that port is not null.
 */
namespace milador.evvodor.connection.model
{
	public class SensorCable
	{
		public SensorCable(Device device, int probeId, double cableLength)
		{
			Device = device;
			ProbeId = probeId;
			CableLength = cableLength;
		}

		public Device Device
		{
			get;
			private set;
		}

		public double CableLength
		{
			get;
			private set;
		}

		public int ProbeId
		{
			get;
			private set;
		}


		public void SetCableLength(double newCablelength)
		{
			var port = Device.Port;
			if(port != null)
			{
				port.SetSensorCableLength(Device, ProbeId, newCablelength);
				CableLength = newCablelength;
			}
		}
	}
}
