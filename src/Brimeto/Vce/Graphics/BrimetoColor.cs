using System.Drawing;
using Brimeto.Vce.Geometry;

namespace Brimeto.Vce.Graphics
{
    // defines color as RGB and Alpha.
    // normally SU uses four byte value to represent colors.
    internal class BrimetoColor
    {
        public BrimetoColor()
        {
            
        }

        static public System.Drawing.Color GetKnownColor(Color col)
        {
            // Returns the same instance that was passed in.
            return col;
        }
    }
}
