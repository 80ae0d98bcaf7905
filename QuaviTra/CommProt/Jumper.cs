/*
 * Read-only jumper record set once by its constructor, which takes the timer before the set flag.
 */
using System;

namespace QuaviTra.CommProt
{
	public class Jumper
	{
		public int Id { get; private set; }
		public Boolean IsSet { get; private set; }
		public double Timer { get; private set; }

		public Jumper(int id, double timer , bool isSet)
		{
			this.Id = id;
			this.Timer = timer;
			this.IsSet = isSet;
		}
	}
}
