namespace milador.evvodor.controls.custom.control
{
	#region using

	using System;
	#endregion

	/// <summary>
	/// Delegate for adding a secondary axis
	/// </summary>
	public delegate void SecondaryAxisAddedHandler(object sender, SecondaryAxisAddedEventArgs args);
}
