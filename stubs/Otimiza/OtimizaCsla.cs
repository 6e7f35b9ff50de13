// Stand-in for the maker's OtimizaCsla library (not served): the filter helpers of the list fetches.
using System.Linq;

namespace OtimizaCsla
{
    public static class FilterParser
    {
        /// <summary>The ORDER BY list of a sort order; string.Empty for null or blank.</summary>
        public static string Parse(string sortOrder)
        {
            return string.IsNullOrWhiteSpace(sortOrder) ? string.Empty : sortOrder.Trim();
        }

        /// <summary>string.Format with each argument's single quotes doubled.</summary>
        public static string Format(string format, params object[] args)
        {
            return string.Format(format, args.Select(arg => (object)arg?.ToString().Replace("'", "''")).ToArray());
        }
    }
}
