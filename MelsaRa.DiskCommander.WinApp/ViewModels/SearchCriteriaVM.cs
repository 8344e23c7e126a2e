/*
 * Holds the search form's criteria as string and boolean fields and turns them into one
 * space-separated query string. Each public property setter goes through Set, which ignores
 * unchanged values and otherwise notifies that property, then HasCriteria, then raises Changed so
 * listeners can rebuild the query. File attributes are stored as required/forbidden flag pairs
 * written by SetAttribute. Reset writes the fields directly and notifies once. ToQuery adds parts
 * in a fixed order: kind, size, modified, extensions, attributes, path, path length.
 */
using System;
using System.Text;

using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.DiskCommander.WinApp.ViewModels
{

/// <summary>
/// The search criteria form: each field, operator and value is turned into a part of one
/// query string in the search box's language.
/// </summary>
public sealed class SearchCriteriaVM : ObservableObject
	{
		/// <summary>
		/// Raised whenever a criterion changes.
		/// </summary>
		public event EventHandler? Changed;

		#region Properties

		public string Kind
		{
			get => KindValue;
			set => Set(ref KindValue, value, nameof(Kind));
		}
		private string KindValue = "any";

		public string SizeFrom
		{
			get => SizeFromValue;
			set => Set(ref SizeFromValue, value, nameof(SizeFrom));
		}
		private string SizeFromValue = string.Empty;

		public string SizeTo
		{
			get => SizeToValue;
			set => Set(ref SizeToValue, value, nameof(SizeTo));
		}
		private string SizeToValue = string.Empty;

		public string SizeUnit
		{
			get => SizeUnitValue;
			set => Set(ref SizeUnitValue, value, nameof(SizeUnit));
		}
		private string SizeUnitValue = "MB";

		public string Modified
		{
			get => ModifiedValue;
			set => Set(ref ModifiedValue, value, nameof(Modified));
		}
		private string ModifiedValue = "any";

		public string Extensions
		{
			get => ExtensionsValue;
			set => Set(ref ExtensionsValue, value, nameof(Extensions));
		}
		private string ExtensionsValue = string.Empty;

		public string PathContains
		{
			get => PathContainsValue;
			set => Set(ref PathContainsValue, value, nameof(PathContains));
		}
		private string PathContainsValue = string.Empty;

		public bool LongPathsOnly
		{
			get => LongPathsValue;
			set => Set(ref LongPathsValue, value, nameof(LongPathsOnly));
		}
		private bool LongPathsValue;

		/// <summary>
		/// Each attribute is a pair of flags; SetAttribute leaves at most one of the two true, and
		/// both false means the attribute is not filtered.
		/// </summary>
		private bool HiddenRequired;
		private bool HiddenForbidden;
		private bool SystemRequired;
		private bool SystemForbidden;
		private bool ReadOnlyRequired;
		private bool ReadOnlyForbidden;
		private bool ArchiveRequired;
		private bool ArchiveForbidden;
		private bool CompressedRequired;
		private bool CompressedForbidden;
		private bool EncryptedRequired;
		private bool EncryptedForbidden;

		/// <summary>
		/// Null clears both flags, true sets only Required and false sets only Forbidden. Names are
		/// matched exactly, so an unknown or differently cased name returns before any notification
		/// or Changed event.
		/// </summary>
		public void SetAttribute(string name, bool? required)
		{
			switch (name)
			{
				case "hidden":
					HiddenRequired = required == true;
					HiddenForbidden = required == false;
					break;

				case "system":
					SystemRequired = required == true;
					SystemForbidden = required == false;
					break;

				case "readonly":
					ReadOnlyRequired = required == true;
					ReadOnlyForbidden = required == false;
					break;

				case "archive":
					ArchiveRequired = required == true;
					ArchiveForbidden = required == false;
					break;

				case "compressed":
					CompressedRequired = required == true;
					CompressedForbidden = required == false;
					break;

				case "encrypted":
					EncryptedRequired = required == true;
					EncryptedForbidden = required == false;
					break;

				default:
					return;
			}

			RaisePropertyChanged(nameof(HasCriteria));
			Changed?.Invoke(this, EventArgs.Empty);
		}


		/// <summary>
		/// Computed by building the whole query, so text that yields no part, such as a SizeFrom of
		/// "abc" or an Extensions of ".", does not count as a criterion.
		/// </summary>
		public bool HasCriteria => ToQuery().Length > 0;

		/// <summary>
		/// Clears every criterion back to "any", notifying once everything is set.
		/// </summary>
		public void Reset()
		{
			KindValue = "any";
			SizeFromValue = SizeToValue = string.Empty;
			SizeUnitValue = "MB";
			ModifiedValue = "any";
			ExtensionsValue = PathContainsValue = string.Empty;
			LongPathsValue = false;
			HiddenRequired = HiddenForbidden = false;
			SystemRequired = SystemForbidden = false;
			ReadOnlyRequired = ReadOnlyForbidden = false;
			ArchiveRequired = ArchiveForbidden = false;
			CompressedRequired = CompressedForbidden = false;
			EncryptedRequired = EncryptedForbidden = false;
			// An empty property name tells bindings that every property changed; because the
			// fields were written directly rather than through Set, only this one notification and
			// one Changed event fire.
			RaisePropertyChanged(string.Empty);
			Changed?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// The criteria as one query string in the search box's language.
		/// Empty = "any".
		/// </summary>
		public string ToQuery()
		{
			var query = new StringBuilder();

			// Any other Kind value, including "any", adds no part.
			if (KindValue == "files" || KindValue == "folders")
				Append(query, "kind:" + KindValue);

			AppendSize(query);

			// "older2y" maps to its own keyword; any other value except "any" is passed through
			// after "modified:".
			if (ModifiedValue != "any")
				Append(query, ModifiedValue == "older2y"
					? "olderthan:2y"
					: "modified:" + ModifiedValue);

			if (!string.IsNullOrWhiteSpace(ExtensionsValue))
			{
				// Example: " .jpg, .png," becomes "jpg,png", since spaces and dots are removed and
				// outer commas trimmed; a value of only dots or commas ends up empty and adds
				// nothing.
				var extensions = ExtensionsValue.Replace(" ", string.Empty)
					.Replace(".", string.Empty)
					.Trim(',');

				if (extensions.Length > 0)
					Append(query, "ext:" + extensions);
			}

			AppendAttributes(query);

			if (!string.IsNullOrWhiteSpace(PathContainsValue))
			{
				var path = PathContainsValue.Trim();

				// The path is quoted only when it contains a space, so "My Docs" becomes path:"My
				// Docs" while "Docs" stays path:Docs.
				Append(query, path.Contains(' ')
					? "path:\"" + path + "\""
					: "path:" + path);
			}

			if (LongPathsValue)
				Append(query, "pathlength:>260");

			return query.ToString();
		}

		private void AppendSize(StringBuilder query)
		{
			// A bound that is blank, unparsable or negative counts as absent, so one valid bound
			// alone still yields an open-ended range.
			var hasFrom = TryParseSize(SizeFromValue, out var from);
			var hasTo = TryParseSize(SizeToValue, out var to);

			if (!hasFrom && !hasTo)
				return;

			// Example: From "1,5", To empty, unit "GB" gives size:>=1.5GB; the invariant culture
			// keeps the decimal separator a dot whatever the user's locale.
			var unit = string.IsNullOrEmpty(SizeUnitValue) ? "MB" : SizeUnitValue;

			if (hasFrom && hasTo)
				Append(query, string.Create(System.Globalization.CultureInfo.InvariantCulture, $"size:{from}{unit}..{to}{unit}"));
			else if (hasFrom)
				Append(query, string.Create(System.Globalization.CultureInfo.InvariantCulture, $"size:>={from}{unit}"));
			else
				Append(query, string.Create(System.Globalization.CultureInfo.InvariantCulture, $"size:<={to}{unit}"));
		}

		private void AppendAttributes(StringBuilder query)
		{
			var attributes = new StringBuilder();

			AppendAttribute(attributes, "hidden", HiddenRequired, HiddenForbidden);
			AppendAttribute(attributes, "system", SystemRequired, SystemForbidden);
			AppendAttribute(attributes, "readonly", ReadOnlyRequired, ReadOnlyForbidden);
			AppendAttribute(attributes, "archive", ArchiveRequired, ArchiveForbidden);
			AppendAttribute(attributes, "compressed", CompressedRequired, CompressedForbidden);
			AppendAttribute(attributes, "encrypted", EncryptedRequired, EncryptedForbidden);

			// Example: hidden required and system forbidden give attr:hidden,-system; with no
			// flags set, no attr part is added.
			if (attributes.Length > 0)
				Append(query, "attr:" + attributes.ToString());
		}

		private static void AppendAttribute(StringBuilder attributes,
			string name, bool required, bool forbidden)
		{
			if (!required && !forbidden)
				return;

			if (attributes.Length > 0)
				attributes.Append(',');

			if (forbidden)
				attributes.Append('-');

			attributes.Append(name);
		}

		private static bool TryParseSize(string value, out double size)
		{
			size = 0;
			if (string.IsNullOrWhiteSpace(value))
				return false;

			// The comma is turned into a dot so that "1,5" parses as 1.5 under the invariant
			// culture.
			return double.TryParse(value.Trim().Replace(',', '.'),
				System.Globalization.NumberStyles.Float,
				System.Globalization.CultureInfo.InvariantCulture, out size)
				&& size >= 0;
		}

		/// <summary>
		/// Puts a single space before every part except the first, so the query has no leading or
		/// doubled spaces.
		/// </summary>
		private static void Append(StringBuilder query, string part)
		{
			if (query.Length > 0)
				query.Append(' ');

			query.Append(part);
		}

		#endregion Properties

		#region Private Methods

		private void Set(ref string field, string value, string propertyName)
		{
			// A null from a binding is stored as empty, so null and empty compare equal and an
			// unchanged value raises nothing.
			value ??= string.Empty;

			if (field == value)
				return;

			field = value;
			RaisePropertyChanged(propertyName);
			RaisePropertyChanged(nameof(HasCriteria));
			Changed?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Same order as the string overload: store, notify the property, notify HasCriteria, then
		/// raise Changed.
		/// </summary>
		private void Set(ref bool field, bool value, string propertyName)
		{
			if (field == value)
				return;

			field = value;
			RaisePropertyChanged(propertyName);
			RaisePropertyChanged(nameof(HasCriteria));
			Changed?.Invoke(this, EventArgs.Empty);
		}

		#endregion Private Methods
	}

}
