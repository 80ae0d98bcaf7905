/*
 * Declares the handler signature for notifications that a measure value arrived.
 */
namespace milador.evvodor.controls.model
{
    public delegate void MeasureValueArrivedEventHandler(object sender, MeasureValueArrivedEventArgs e);
}
