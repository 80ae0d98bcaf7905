/*
 * Event data and handler signature for a unit switch, carrying both the previous and the newly
 * selected unit.
 */
namespace milador.evvodor.controls.custom.model
{
	using System;
	using milador.evvodor.wrapper;

	public class UnitChangedEventArgs : EventArgs
	{
		public MVUnit From { get; set; }
		public MVUnit To { get; set; }
	}

	public delegate void UnitChangedEventHandler(Object sender, UnitChangedEventArgs e);

}
