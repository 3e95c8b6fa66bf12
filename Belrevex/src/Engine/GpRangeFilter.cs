/*
 * Date range for the expense voucher list (/api/k16/gp/list): a voucher matches when its
 * yyyy-MM-dd date lies between from and to, both inclusive; an empty bound is open.
 */
namespace Belrevex.Engine
{
    sealed class GpRangeFilter
    {
        public string from = "";
        public string to = "";

        public bool Matches(Belrevex.Core.JObj gp)
        {
            string day = gp.Str("date");
            if (!string.IsNullOrEmpty(from) && string.CompareOrdinal(day, from) < 0) return false;
            if (!string.IsNullOrEmpty(to) && string.CompareOrdinal(day, to) > 0) return false;
            return true;
        }
    }
}
