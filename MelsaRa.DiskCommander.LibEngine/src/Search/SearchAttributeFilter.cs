/*
 * Holds two attribute bit masks as uint: one for bits that must be present and one for bits that
 * must be absent. A raw attribute value is tested against them with two AND operations. Require
 * and Forbid return a new value and leave this one unchanged. Equality and hashing cover both
 * masks.
 */
using System;
using System.IO;
namespace MelsaRa.DiskCommander.LibEngine.Search
{
    /// <summary>
    /// Filters hits on <see cref="FileAttributes"/>: every required bit must be set and
    /// no forbidden bit may be set.
    /// </summary>
    public readonly struct SearchAttributeFilter : IEquatable<SearchAttributeFilter> {
        /// <summary>
        /// The default value has both masks at zero, so IsSet is false and Matches returns true for
        /// every attribute value.
        /// </summary>
        public static readonly SearchAttributeFilter Any = new SearchAttributeFilter();

        private readonly uint required;
        private readonly uint forbidden;

        public SearchAttributeFilter(FileAttributes required, FileAttributes forbidden) {
            this.required = (uint)required;
            this.forbidden = (uint)forbidden;
        }

        public uint Required {
            get { return required; }
        }

        public uint Forbidden {
            get { return forbidden; }
        }

        public bool IsSet {
            get { return Required != 0 || Forbidden != 0; }
        }

        /// <summary>
        /// Example: with Required 1 and Forbidden 2, attributes 0x21 give 0x21 &amp; 1 == 1 and
        /// 0x21 &amp; 2 == 0, so the result is true, while attributes 3 fail on the forbidden bit.
        /// If the constructor is given the same bit in both masks, no value can match.
        /// </summary>
        public bool Matches(uint attributes) {
            return ((attributes & Required) == Required)
                && ((attributes & Forbidden) == 0);
        }

        /// <summary>
        /// Moves the bit into the required mask and clears it from the forbidden one, so when
        /// Require and Forbid are chained for the same bit, the last call wins.
        /// </summary>
        public SearchAttributeFilter Require(FileAttributes attribute) {
            return new SearchAttributeFilter((FileAttributes)(Required | (uint)attribute), (FileAttributes)(Forbidden & ~(uint)attribute));
        }

        /// <summary>
        /// Mirror of Require: the bit leaves the required mask and joins the forbidden mask.
        /// </summary>
        public SearchAttributeFilter Forbid(FileAttributes attribute) {
            return new SearchAttributeFilter((FileAttributes)(Required & ~(uint)attribute), (FileAttributes)(Forbidden | (uint)attribute));
        }

        public override string ToString() {
            var builder = new System.Text.StringBuilder();
            builder.Append("SearchAttributeFilter");
            builder.Append(" { ");
            if (PrintMembers(builder)) {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(System.Text.StringBuilder builder) {
            builder.Append("Required = ");
            builder.Append(Required.ToString());
            builder.Append(", Forbidden = ");
            builder.Append(Forbidden.ToString());
            builder.Append(", IsSet = ");
            builder.Append(IsSet.ToString());
            return true;
        }

        public static bool operator !=(SearchAttributeFilter left, SearchAttributeFilter right) {
            return !(left == right);
        }

        public static bool operator ==(SearchAttributeFilter left, SearchAttributeFilter right) {
            return left.Equals(right);
        }

        public override int GetHashCode() {
            int compositeHash = System.Collections.Generic.EqualityComparer<uint>.Default.GetHashCode(required);
            // Multiplies the first hash before adding the second, so swapping the two masks
            // usually gives a different hash.
            compositeHash = (compositeHash * -1521134295) + System.Collections.Generic.EqualityComparer<uint>.Default.GetHashCode(forbidden);
            return compositeHash;
        }

        public override bool Equals(object obj) {
            return (obj is SearchAttributeFilter) && (Equals((SearchAttributeFilter)obj));
        }

        public bool Equals(SearchAttributeFilter other) {
            return System.Collections.Generic.EqualityComparer<uint>.Default.Equals(required, other.required)
                && System.Collections.Generic.EqualityComparer<uint>.Default.Equals(forbidden, other.forbidden);
        }
    }
}
