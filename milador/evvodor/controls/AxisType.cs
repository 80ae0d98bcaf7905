/*
 * Three axis kinds, Auto, Samples and Duration, numbered zero to two.
 */
namespace milador.evvodor.controls
{
	public enum AxisType
	{
		Auto		= 0,
		Samples		= 1,
		Duration	= 2
	}
}
