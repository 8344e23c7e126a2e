using System.Reflection;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.Function.Utilities
{
	public static class Constants
	{
		/// <summary>Marks a message, error or target that belongs to no disk.</summary>
		public const int DISKID_NOT_DEFINED = -1;

		/// <summary>The short product name, as the support code carries it.</summary>
		public const string ProductName = "SafeErase";

		/// <summary>The file version of the erase engine ("1.2.3.4").</summary>
		public static string AssemblyFileVersion { get; } =
			typeof(Constants).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version
			?? typeof(Constants).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";

		/// <summary>The number of overwrite passes of each method that overwrites (NoErasure has none and is absent).</summary>
		public static IReadOnlyDictionary<EraseMethod, int> MethodCycles { get; } =
			Enum.GetValues<EraseMethod>().Where(method => method != EraseMethod.NoErasure)
				.ToDictionary(method => method, method => EraseMethodFactory.CreateFillMethods(method).Count);

		/// <summary>An erase method with its display name and pass count.</summary>
		public sealed class TMethod
		{
			public TMethod(EraseMethod method)
			{
				Method = method;
			}

			public EraseMethod Method { get; }

			/// <summary>The localized name of the method.</summary>
			public string Name => Method switch
			{
				EraseMethod.Zeros => Strings.Method_Zeros,
				EraseMethod.Nsa3 => Strings.Method_Nsa3,
				EraseMethod.Nsa7 => Strings.Method_Nsa7,
				EraseMethod.Bsi => Strings.Method_Bsi,
				EraseMethod.Gutmann => Strings.Method_Gutmann,
				EraseMethod.Solid => Strings.Method_SolidErase,
				EraseMethod.NoErasure => Strings.Method_NoErasure,
				_ => Strings.Method_Random,
			};

			public override string ToString() => Name;
		}
	}

	/// <summary>Command-line values shared by the programs.</summary>
	public static class CommandLineArgs
	{
		/// <summary>
		/// Brings a volume given as "c", "C:", "c:\" or "\\?\C:\" to the form "C:", so volumes can
		/// be compared; a mount-point path loses only its trailing separator.
		/// </summary>
		public static string NormalizeVolume(string? volume)
		{
			string text = (volume ?? string.Empty).Trim().Trim('"');
			if (text.StartsWith(@"\\?\", StringComparison.Ordinal) || text.StartsWith(@"\\.\", StringComparison.Ordinal))
			{
				string rest = text.Substring(4);
				if (rest.Length >= 2 && rest[1] == ':')
				{
					text = rest;
				}
			}

			text = text.TrimEnd('\\', '/');
			if (text.Length == 1 && char.IsAsciiLetter(text[0]))
			{
				text += ":";
			}

			return text.Length == 2 && text[1] == ':' && char.IsAsciiLetter(text[0]) ? text.ToUpperInvariant() : text;
		}
	}
}
