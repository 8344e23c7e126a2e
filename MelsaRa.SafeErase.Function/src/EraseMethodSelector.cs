namespace MelsaRa.SafeErase.Function.Core
{
	/// <summary>Resolves the effective erase method from target media and configuration.</summary>
	public static class EraseMethodSelector
	{
		/// <summary>
		/// Policy: when every target is flash media and solid erase is enabled, the
		/// <c>Solid</c> method replaces the configured method. A run that erases nothing stays so.
		/// </summary>
		public static EraseMethod ResolveMethod(EraseMethod configuredMethod, bool allTargetsAreSSD, bool solidEraseEnabled)
		{
			// Both conditions must hold; otherwise the configured method is kept unchanged.
			if (configuredMethod != EraseMethod.NoErasure && allTargetsAreSSD && solidEraseEnabled)
			{
				return EraseMethod.Solid;
			}

			return configuredMethod;
		}
	}
}
