/*
 * Lists one editable sensor cable for each probe that the device's measure capabilities refer to.
 * Each cable is wrapped in a SensorCableViewModel and shown through the SensorCable control
 * factory.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using milador.evvodor.connection.model;
using milador.evvodor.loaddata.customcontrolfactories;

namespace milador.evvodor.controls.model
{
	public class SensorCableControlModel : ACustomControlModel
	{
		private readonly ReadOnlyCollection<SensorCableViewModel> _sensorCables;

		public SensorCableControlModel(string name, bool baseVisibility) : base(name, baseVisibility)
		{
			var sensorCables = new List<SensorCableViewModel>();
			// Probe IDs are deduplicated, so capabilities on probes 1, 1 and 2 query cables 1 and
			// 2 once each; probes that have no cable are skipped.
			foreach (int probeId in Device.MeasureCapabilities.Select(mc => mc.ProbeId).Distinct())
			{
				var sensorCable = Device.GetSensorCable(probeId);
				if (sensorCable != null)
				{
					sensorCables.Add(new SensorCableViewModel(sensorCable));
				}
			}
			_sensorCables = sensorCables.AsReadOnly();
		}

		protected override void dispose() {}
	    public override ACustomControlFactory GetNewFactory()
	    {
	        return new milador.evvodor.loaddata.customcontrolfactories.SensorCable();
	    }

		public ReadOnlyCollection<SensorCableViewModel> SensorCables
		{
			get { return _sensorCables; }
		}
	}

}
