/*
 * Bounds a modification time given as a Windows FILETIME count, in 100-nanosecond ticks since
 * 1601-01-01 UTC, with an inclusive lower and upper bound and an isSet flag. The factory methods
 * all end in Between, which clamps each DateTime bound to what a FILETIME can hold before
 * converting it. Contains then compares a raw FILETIME with the two stored longs. The unset
 * default matches every time.
 */
using System;
namespace MelsaRa.DiskCommander.LibEngine.Search
{
    /// <summary>
    /// Inclusive lower and upper bound on a modification time, stored as
    /// <see cref="DateTime.ToFileTimeUtc"/> values.
    /// </summary>
    public readonly struct SearchDateRange : IEquatable<SearchDateRange> {
        /// <summary>
        /// Zero bounds with isSet false; Contains returns early on the flag, so the zero bounds are
        /// never compared.
        /// </summary>
        public static readonly SearchDateRange Any = default(SearchDateRange);

        /// <summary>
        /// DateTime.ToFileTimeUtc throws for dates before this epoch, so both clamping helpers test
        /// against it before converting.
        /// </summary>
        private static readonly DateTime FiletimeEpoch = new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Any upper bound at or past this second becomes Int64.MaxValue, so Since leaves no
        /// effective upper limit.
        /// </summary>
        private static readonly DateTime FiletimeMax = new DateTime(9999, 12, 31, 23, 59, 59, DateTimeKind.Utc);
        private readonly long fromFiletime;

        private readonly long toFiletime;

        /// <summary>
        /// Kept apart from the bounds, so an unset range and a set range whose bounds are both zero
        /// compare unequal.
        /// </summary>
        private readonly bool isSet;

        private SearchDateRange(long fromFiletime, long toFiletime, bool isSet) {
            this.fromFiletime = fromFiletime;
            this.toFiletime = toFiletime;
            this.isSet = isSet;
        }

        public long FromFiletime {
            get { return fromFiletime; }
        }

        public long ToFiletime {
            get { return toFiletime; }
        }

        public bool IsSet {
            get { return isSet; }
        }

        public bool Contains(long filetime) {
            if (!this.IsSet) {
                return true;
            }
            if (filetime >= this.FromFiletime) {
                return filetime <= this.ToFiletime;
            }
            return false;
        }

        /// <summary>Both bounds inclusive. Values outside the representable range are clamped.</summary>
        public static SearchDateRange Between(DateTime fromUtc, DateTime toUtc) {
            return new SearchDateRange(ToFiletimeOrMin(fromUtc), ToFiletimeOrMax(toUtc), true);
        }

        /// <summary>
        /// The last <paramref name="days"/> whole days, counted from midnight so the range never
        /// excludes files modified earlier today. One day means today only.
        /// </summary>
        public static SearchDateRange LastDays(int days, DateTime nowUtc) {
            // With days 7 and now at 15:30, the range runs from midnight six days back to now.
            // Days of 1, 0 or any negative number all give midnight today, because Math.Max keeps
            // the offset at zero. Times later than nowUtc fall outside.
            return Between(nowUtc.Date.AddDays((double)(-Math.Max(0, days - 1))), nowUtc);
        }

        public static SearchDateRange Since(DateTime fromUtc) {
            return Between(fromUtc, DateTime.MaxValue);
        }

        public static SearchDateRange Before(DateTime toUtc) {
            return Between(DateTime.MinValue, toUtc);
        }

        /// <summary>Modified at least <paramref name="age"/> ago. An overflowing age means "always".</summary>
        public static SearchDateRange OlderThan(TimeSpan age, DateTime nowUtc) {
            // The date from Ago becomes the upper bound; when Ago returns MinValue,
            // ToFiletimeOrMax turns it into -1.
            return Before(Ago(age, nowUtc));
        }

        /// <summary>
        /// <paramref name="nowUtc"/> minus <paramref name="age"/> without overflowing: an age beyond
        /// <see cref="DateTime.MinValue"/> means every date.
        /// </summary>
        public static DateTime Ago(TimeSpan age, DateTime nowUtc) {
            // nowUtc - DateTime.MinValue is the whole tick count of nowUtc. Subtracting an age
            // that large or larger would go below MinValue and throw, so MinValue is returned
            // instead.
            if (age >= nowUtc - DateTime.MinValue) {
                return DateTime.MinValue;
            }
            return nowUtc - age;
        }

        private static long ToFiletimeOrMin(DateTime utc) {
            if (utc <= FiletimeEpoch) {
                // Anything at or before the epoch becomes 0, the smallest FILETIME, so Before sets
                // no effective lower limit.
                return 0L;
            }
            return utc.ToFileTimeUtc();
        }

        private static long ToFiletimeOrMax(DateTime utc) {
            if (utc >= FiletimeMax) {
                return Int64.MaxValue;
            }
            if (utc <= FiletimeEpoch) {
                // An upper bound at or before the epoch becomes -1, which lies below every
                // non-negative FILETIME, so such a range contains none of them.
                return -1L;
            }
            return utc.ToFileTimeUtc();
        }

        public override string ToString() {
            var builder = new System.Text.StringBuilder();
            builder.Append("SearchDateRange");
            builder.Append(" { ");
            if (PrintMembers(builder)) {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(System.Text.StringBuilder builder) {
            builder.Append("FromFiletime = ");
            builder.Append(FromFiletime.ToString());
            builder.Append(", ToFiletime = ");
            builder.Append(ToFiletime.ToString());
            builder.Append(", IsSet = ");
            builder.Append(IsSet.ToString());
            return true;
        }

        public static bool operator !=(SearchDateRange left, SearchDateRange right) {
            return !(left == right);
        }

        public static bool operator ==(SearchDateRange left, SearchDateRange right) {
            return left.Equals(right);
        }

        public override int GetHashCode() {
            int compositeHash = fromFiletime.GetHashCode();
            compositeHash = (compositeHash * -1521134295) + toFiletime.GetHashCode();
            compositeHash = (compositeHash * -1521134295) + isSet.GetHashCode();
            return compositeHash;
        }

        public override bool Equals(object obj) {
            return (obj is SearchDateRange) && (Equals((SearchDateRange)obj));
        }

        public bool Equals(SearchDateRange other) {
            return fromFiletime == other.fromFiletime
                && toFiletime == other.toFiletime
                && isSet == other.isSet;
        }
    }
}
