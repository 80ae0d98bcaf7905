/*
 * Declares the handler signature raised when a secondary axis is added.
 */
namespace milador.evvodor.controls
{
	public delegate void SecondaryAxisAddedHandler(object sender, SecondaryAxisAddedEventArgs args);
}
