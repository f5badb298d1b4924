namespace BsqReader
{
	/// <summary>
	/// An RGBA colour, each channel from 0 to 1.
	/// </summary>
	public class Color
	{
		public float Red { get; set; }
		public float Green { get; set; }
		public float Blue { get; set; }
		public float Alpha { get; set; }
	}
}
