/*
 * Five cases, AREA, RECT, CIRC, TRIA1 and TRIA2, numbered zero to four.
 */
namespace milador.evvodor.controls.model
{
	public enum KanalquerschnittEnum
	{
		AREA		= 0,
		RECT		= 1,
		CIRC		= 2,
		TRIA1		= 3,
		TRIA2		= 4
	}
}
