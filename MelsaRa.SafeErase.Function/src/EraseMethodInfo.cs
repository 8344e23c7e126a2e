namespace MelsaRa.SafeErase.Function.Core
{
	/// <summary>
	/// The behavioural facts of each erase method: legacy status and text parsing.
	/// </summary>
	public static class EraseMethodInfo
	{
		/// <summary>The default erase method: a single random overwrite pass.</summary>
		public const EraseMethod Default = EraseMethod.Random;

		/// <summary>
		/// True when the method's pass count comes from its definition and the
		/// custom pass count has no effect on it.
		/// </summary>
		public static bool IsLegacy(EraseMethod method) => method switch
		{
			EraseMethod.Nsa3 => true,
			EraseMethod.Nsa7 => true,
			EraseMethod.Bsi => true,
			EraseMethod.Gutmann => true,
			_ => false,
		};

		/// <summary>
		/// Method names that select <see cref="EraseMethod.Random"/> although that member name is
		/// not the method's identity.
		/// </summary>
		public static IReadOnlyDictionary<string, EraseMethod> Aliases { get; } =
			new Dictionary<string, EraseMethod>(StringComparer.OrdinalIgnoreCase)
			{
				["NistClear"] = EraseMethod.Random,
				["BsiCon6"] = EraseMethod.Random,
			};

		/// <summary>True when <paramref name="method"/> is a defined member of the enum.</summary>
		public static bool IsDefined(EraseMethod method) =>
			Enum.IsDefined(method);

		/// <summary>Accepts an enum member name or one of <see cref="Aliases"/>.</summary>
		public static bool TryParse(string? text, out EraseMethod method)
		{
			// method is always Default whenever the result is false.
			method = Default;

			if (String.IsNullOrWhiteSpace(text))
			{
				return false;
			}

			var methodName = text.Trim();
			// Aliases are checked before enum names, so an alias wins if a member of the same name
			// is ever added.
			if (Aliases.TryGetValue(methodName, out method))
			{
				return true;
			}

			// Enum.TryParse also accepts numeric strings; IsDefined rejects numbers that name no
			// member.
			if (Enum.TryParse(methodName, ignoreCase: true, out method) && Enum.IsDefined(method))
			{
				return true;
			}

			method = Default;
			return false;
		}
	}
}
