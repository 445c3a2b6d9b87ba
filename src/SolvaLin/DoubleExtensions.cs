/*
 * Reports whether a double is neither NaN nor infinite.
 */
namespace SolvaLin
{
    public static class DoubleExtensions
    {
        public static bool IsFinite(this double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
}
