/*
 * Maps strings and longs to non-negative ints by clearing the sign bit, so callers can use % to
 * form indexes.
 */
namespace Jalnevia.SessionServer
{
    static class HashHelper
    {
        public static int GetHashCode(string value)
        {
            if (value == null) return 0;
            return value.GetHashCode() & 0x7fffffff;
        }

        public static int GetHashCode(long value)
        {
            return value.GetHashCode() & 0x7fffffff;
        }
    }
}
