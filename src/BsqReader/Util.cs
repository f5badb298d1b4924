/*
 * Declares ConvertToTRI, a static method taking a file path, with an empty body.
 */
namespace BsqReader
{
    class Util
    {
        public static void ConvertToTRI(string file)
        {
        }
    }
}
