/*
 * Holds a character offset into the parsed text, used to place syntax errors.
 */
namespace MapSim.Syntacsis.Utils
{
	public class Location
	{
		public int Position;

		public Location(int position)
		{
			this.Position = position;
		}
	}
}
