/*
 * Declares the handler signature for selected-item change notifications.
 */
namespace milador.evvodor.connection
{
	public delegate void SelectedItemChangedEventHandler(object sender, SelectedItemChangedArgs e);

}
