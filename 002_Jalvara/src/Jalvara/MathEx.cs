/*
 * Computes nbItems! by multiplying down to 1; zero or negative input yields 1, and checked throws
 * OverflowException above 20!.
 */
namespace Jalvara
{
    public static class MathEx
    {
        public static long Factorial(int nbItems)
        {
            long result = 1;
            for (int i = nbItems; i > 0; --i)
            {
                result = checked(result * i);
            }
            return result;
        }
    }
}
