// Stand-in for the obfuscator's string method: returns a neutral placeholder built from the
// number ("#" + id); it decodes nothing.
namespace eIOTCwgtN7fvJXNYMS
{
    public static class emYpxP33xAq8jO8oJ1
    {
        public static string eopWKtZX1(int id)
        {
            return "#" + id;
        }
    }
}
