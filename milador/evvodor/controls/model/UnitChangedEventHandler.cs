/*
 * Declares the handler signature for unit change notifications.
 */
namespace milador.evvodor.controls.model
{
	public delegate void UnitChangedEventHandler(object sender, UnitChangedEventArgs e);
}
