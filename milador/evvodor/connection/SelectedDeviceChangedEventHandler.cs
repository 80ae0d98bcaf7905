/*
 * Declares the handler signature for selected-device change notifications.
 */
namespace milador.evvodor.connection
{

	public delegate void SelectedDeviceChangedEventHandler(object sender, SelectedDeviceChangedArgs e);

}
