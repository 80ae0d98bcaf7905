using System;
using DevExpress.Xpf.Charts;

namespace milador.evvodor.controls {
	/// <summary>
	/// Class for event data of an added secondary axis.
	/// </summary>
	public class SecondaryAxisAddedEventArgs : EventArgs {
		/// <summary>
		/// Set once in the constructor, so handlers can read the axis but not replace it. There is
		/// no null check.
		/// </summary>
		private readonly Axis2D _newAxis;
		/// <summary>
		/// Property for the new secondary axis.
		/// </summary>
		public Axis2D NewAxis {
			get { return _newAxis; }
		}
		/// <summary>
		/// Constructor.
		/// </summary>
		public SecondaryAxisAddedEventArgs(Axis2D newAxis) {
			_newAxis = newAxis;
		}
	}
}
