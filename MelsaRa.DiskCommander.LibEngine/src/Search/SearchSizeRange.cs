using System;
namespace MelsaRa.DiskCommander.LibEngine.Search
{
    /// <summary>
    /// Which figure <see cref="SearchSizeRange"/> reads: the logical length of an item or the
    /// space allocated for it on disk.
    /// </summary>
    public enum SearchSizeBasis {
        Logical,
        Allocated
    }

    /// <summary>
    /// Inclusive lower and/or upper bound on an item's size, in bytes. The default selects
    /// everything.
    /// </summary>
    public readonly struct SearchSizeRange : IEquatable<SearchSizeRange> {
        /// <summary>
        /// Both bounds null, so IsSet is false and Contains accepts every size.
        /// </summary>
        public static readonly SearchSizeRange Any = new SearchSizeRange();

        private readonly long? from;
        private readonly long? to;
        private readonly SearchSizeBasis basis;

        /// <param name="from">Lower bound in bytes, inclusive; <c>null</c> for no lower bound.</param>
        /// <param name="to">Upper bound in bytes, inclusive; <c>null</c> for no upper bound.</param>
        /// <param name="basis">Which figure both bounds read.</param>
        public SearchSizeRange(long? from, long? to, SearchSizeBasis basis = SearchSizeBasis.Logical) {
            this.from = from;
            this.to = to;
            this.basis = basis;
        }

        /// <summary>Which figure both bounds read.</summary>
        public SearchSizeBasis Basis {
            get { return basis; }
        }

        /// <summary>Lower bound in bytes, inclusive; <c>null</c> for no lower bound.</summary>
        public long? From {
            get { return from; }
        }

        /// <summary>Upper bound in bytes, inclusive; <c>null</c> for no upper bound.</summary>
        public long? To {
            get { return to; }
        }

        /// <summary>True if at least one bound is set.</summary>
        public bool IsSet {
            get { return From != null || To != null; }
        }

        /// <summary>True if the given size lies inside both bounds (an unset bound matches any size).</summary>
        public bool Contains(long logicalSize, long allocatedSize) {
            if (!IsSet) {
                return true;
            }
            // Both sizes are passed so the caller need not know the basis; only the one the basis
            // names is compared.
            long size = (Basis == SearchSizeBasis.Allocated) ? allocatedSize : logicalSize;
            // A lifted comparison; it is only reached when From has a value, so the null check
            // just keeps the intent plain.
            if (From != null && (size < From)) {
                return false;
            }
            if (To != null && (size > To)) {
                return false;
            }
            return true;
        }

        /// <summary>Convenience: a range of at least <paramref name="bytes"/> bytes.</summary>
        public static SearchSizeRange AtLeast(long bytes, SearchSizeBasis basis = SearchSizeBasis.Logical) {
            return new SearchSizeRange(bytes, null, basis);
        }

        /// <summary>Convenience: a range of at most <paramref name="bytes"/> bytes.</summary>
        public static SearchSizeRange AtMost(long bytes, SearchSizeBasis basis = SearchSizeBasis.Logical) {
            return new SearchSizeRange(null, bytes, basis);
        }

        /// <summary>Convenience: a range of exactly <paramref name="bytes"/> bytes</summary>
        public static SearchSizeRange Exactly(long bytes, SearchSizeBasis basis = SearchSizeBasis.Logical) {
            // From equal to To: only this one size matches under the chosen basis.
            return new SearchSizeRange(bytes, bytes, basis);
        }

        public override string ToString() {
            var builder = new System.Text.StringBuilder();
            builder.Append("SearchSizeRange");
            builder.Append(" { ");
            if (PrintMembers(builder)) {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(System.Text.StringBuilder builder) {
            builder.Append("From = ");
            builder.Append(From.ToString());
            builder.Append(", To = ");
            builder.Append(To.ToString());
            builder.Append(", Basis = ");
            builder.Append(Basis.ToString());
            builder.Append(", IsSet = ");
            builder.Append(IsSet.ToString());
            return true;
        }

        public static bool operator !=(SearchSizeRange left, SearchSizeRange right) {
            return !(left == right);
        }

        public static bool operator ==(SearchSizeRange left, SearchSizeRange right) {
            return left.Equals(right);
        }

        public override int GetHashCode() {
            // Matches Equals field for field, basis included, so ranges differing only in basis
            // hash apart as well as comparing unequal.
            int compositeHash = System.Collections.Generic.EqualityComparer<long?>.Default.GetHashCode(from);
            compositeHash = ((compositeHash * -1521134295) + System.Collections.Generic.EqualityComparer<long?>.Default.GetHashCode(to));
            compositeHash = ((compositeHash * -1521134295) + System.Collections.Generic.EqualityComparer<SearchSizeBasis>.Default.GetHashCode(basis));
            return compositeHash;
        }

        public override bool Equals(object obj) {
            return (obj is SearchSizeRange) && (Equals((SearchSizeRange)obj));
        }

        public bool Equals(SearchSizeRange other) {
            return (System.Collections.Generic.EqualityComparer<long?>.Default.Equals(from, other.from) && System.Collections.Generic.EqualityComparer<long?>.Default.Equals(to, other.to) && System.Collections.Generic.EqualityComparer<SearchSizeBasis>.Default.Equals(basis, other.basis));
        }
    }
}
