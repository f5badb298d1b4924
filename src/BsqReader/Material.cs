/*
 * Holds a material id and an RGBA color assembled from four float components passed to the
 * constructor.
 */
namespace BsqReader
{
	public class Material
	{
		public Color Color { get; private set; }
		public uint matId { get; private set; }

		public Material(float r, float g, float b, float a, uint id)
		{
			matId = id;
			var color = new Color();
			color.Red = r;
			color.Green = g;
			color.Blue = b;
			color.Alpha = a;
			Color = color;
		}
	}
}
