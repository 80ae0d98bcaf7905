/*
 * Holds one device jumper's index, set flag and timer as read from CommProt; setTimer sends a
 * jumper with the same index and flag but a new timer, and stores it only when a port exists.
 */
using System;

namespace milador.evvodor.connection.model
{
	public class JumperState
	{


        public JumperState(Device source, QuaviTra.CommProt.Jumper jumper)
		{
			Device = source;
			IsSet = jumper.IsSet;
			Index = jumper.Id;
            Timer = jumper.Timer;
        }

		public Device Device
		{
			get;
			private set;
		}
		public bool IsSet
		{
			get;
			private set;
		}
		public int Index
		{
			get;
			private set;
		}
		public double Timer
		{
			get;
			private set;
		}


		public void setTimer(double newTime)
		{
			var jumper = new QuaviTra.CommProt.Jumper(Index, newTime, IsSet);
			var port = Device.Port;
			if(port != null)
			{
				port.SetResponseTimeJumper(Device, jumper);
				Timer = jumper.Timer;
			}
		}
	}
}
