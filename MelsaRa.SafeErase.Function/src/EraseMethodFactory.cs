/*
 * Maps an erase method to the ordered list of fill passes an erase applies, creating fresh pass
 * objects on every call. CreateFillMethods picks a fixed sequence for each method and draws the
 * Gutmann sequence from a lazy iterator. Only the Random method reads the custom pass count.
 */
namespace MelsaRa.SafeErase.Function.Core
{
	/// <summary>Builds the ordered fill passes for a method. Shared by the engine and the UI.</summary>
	public static class EraseMethodFactory
	{
		/// <summary>
		/// The returned list always holds at least one pass, or the call throws; its order is the
		/// order the passes run in.
		/// </summary>
		public static List<IFillMethod> CreateFillMethods(EraseMethod method, int? customPasses = null)
		{
			var result = new List<IFillMethod>();

			switch (method)
			{
				case EraseMethod.Zeros:
					result.Add(new FillChar(0));
					break;
				case EraseMethod.Nsa3:
					result.Add(new FillRandom());
					result.Add(new FillChar(0));
					result.Add(new FillRandom());
					break;
				case EraseMethod.Nsa7:
					result.Add(new FillChar(246));
					result.Add(new FillChar(0));
					result.Add(new FillChar(255));
					result.Add(new FillRandom());
					result.Add(new FillChar(0));
					result.Add(new FillChar(255));
					result.Add(new FillRandom());
					break;
				case EraseMethod.Bsi:
					result.Add(new FillChar(0));
					result.Add(new FillChar(255));
					result.Add(new FillChar(0));
					result.Add(new FillChar(255));
					result.Add(new FillChar(0));
					result.Add(new FillRandom());
					break;
				case EraseMethod.Gutmann:
					result.AddRange(CreateGutmannPasses());
					break;
				case EraseMethod.Solid:
					result.Add(new FillRandom());
					break;
				case EraseMethod.Random:
					// A null count means one pass. A count of 0 or below adds nothing, so the
					// check after the switch throws. For example, customPasses 3 yields three
					// FillRandom passes.
					for (var i = 1; i <= (customPasses ?? 1); i++)
					{
						result.Add(new FillRandom());
					}

					break;
				default:
					// Any member not listed here, NoErasure among them, is rejected rather than
					// mapped to an empty pass list.
					throw new ArgumentOutOfRangeException(nameof(method), method, "Unknown erase method.");
			}

			// Only the Random case can reach this point with an empty list.
			if (result.Count == 0)
			{
				throw new ArgumentOutOfRangeException(nameof(customPasses), customPasses,
					"An erase method needs at least one pass.");
			}

			return result;
		}

		/// <summary>
		/// Yields 35 passes in all: 4 random, 27 fixed and 4 random. AddRange drains the iterator,
		/// so each call creates new objects.
		/// </summary>
		private static IEnumerable<IFillMethod> CreateGutmannPasses()
		{
			// Passes 1-4: random data.
			for (var i = 0; i < 4; i++)
			{
				yield return new FillRandom();
			}

			// Passes 5-31: the 27 fixed patterns of the original algorithm.
			yield return new FillChar(85);
			yield return new FillChar(170);
			// Each three-byte pattern is passed to FillUserPattern as given. The three rotations
			// in this group appear again as passes 26 to 28.
			yield return new FillUserPattern([(byte)146, (byte)73, (byte)36]);
			yield return new FillUserPattern([(byte)73, (byte)36, (byte)146]);
			yield return new FillUserPattern([(byte)36, (byte)146, (byte)73]);
			yield return new FillUserPattern([(byte)0, (byte)0, (byte)0]);
			yield return new FillUserPattern([(byte)17, (byte)17, (byte)17]);
			yield return new FillUserPattern([(byte)34, (byte)34, (byte)34]);
			yield return new FillUserPattern([(byte)51, (byte)51, (byte)51]);
			yield return new FillUserPattern([(byte)68, (byte)68, (byte)68]);
			yield return new FillUserPattern([(byte)85, (byte)85, (byte)85]);
			yield return new FillUserPattern([(byte)102, (byte)102, (byte)102]);
			yield return new FillUserPattern([(byte)119, (byte)119, (byte)119]);
			yield return new FillUserPattern([(byte)136, (byte)136, (byte)136]);
			yield return new FillUserPattern([(byte)153, (byte)153, (byte)153]);
			yield return new FillUserPattern([(byte)170, (byte)170, (byte)170]);
			yield return new FillUserPattern([(byte)187, (byte)187, (byte)187]);
			yield return new FillUserPattern([(byte)204, (byte)204, (byte)204]);
			yield return new FillUserPattern([(byte)221, (byte)221, (byte)221]);
			yield return new FillUserPattern([(byte)238, (byte)238, (byte)238]);
			yield return new FillUserPattern([(byte)255, (byte)255, (byte)255]);
			yield return new FillUserPattern([(byte)146, (byte)73, (byte)36]);
			yield return new FillUserPattern([(byte)73, (byte)36, (byte)146]);
			yield return new FillUserPattern([(byte)36, (byte)146, (byte)73]);
			yield return new FillUserPattern([(byte)109, (byte)182, (byte)219]);
			yield return new FillUserPattern([(byte)182, (byte)219, (byte)109]);
			yield return new FillUserPattern([(byte)219, (byte)109, (byte)182]);

			// Passes 32-35: random data.
			for (var i = 0; i < 4; i++)
			{
				yield return new FillRandom();
			}
		}
	}
}
