/*
 * Holds a single settable static object shared across the program.
 */
namespace ideal
{
    public static class Giris
    {
        public static object Reference { get; set; }
    }
}
