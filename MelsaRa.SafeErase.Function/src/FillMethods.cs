using System.Security.Cryptography;

namespace MelsaRa.SafeErase.Function.Core
{
	/// <summary>Fills every byte with one value.</summary>
	public sealed class FillChar : IFillMethod
	{
		private readonly byte _value;

		public FillChar(byte value)
		{
			_value = value;
		}

		public bool IsConstantBetweenRuns => true;

		public void Fill(byte[] buffer, int offset, int length) =>
			buffer.AsSpan(offset, length).Fill(_value);
	}

	/// <summary>Fills with cryptographically random bytes, new ones on every call.</summary>
	public sealed class FillRandom : IFillMethod
	{
		public bool IsConstantBetweenRuns => false;

		public void Fill(byte[] buffer, int offset, int length) =>
			RandomNumberGenerator.Fill(buffer.AsSpan(offset, length));
	}

	/// <summary>
	/// Repeats a byte pattern. The phase carries on from one call to the next, so a pass written
	/// in buffer-sized chunks holds one unbroken repetition even when the chunk size is not a
	/// multiple of the pattern length.
	/// </summary>
	public sealed class FillUserPattern : IFillMethod
	{
		private readonly byte[] _pattern;
		private int _phase;

		public FillUserPattern(byte[] pattern)
		{
			ArgumentNullException.ThrowIfNull(pattern);
			if (pattern.Length == 0)
			{
				throw new ArgumentException("A fill pattern needs at least one byte.", nameof(pattern));
			}

			_pattern = (byte[])pattern.Clone();
		}

		public bool IsConstantBetweenRuns => true;

		public void Fill(byte[] buffer, int offset, int length)
		{
			var target = buffer.AsSpan(offset, length);
			for (int index = 0; index < target.Length; index++)
			{
				target[index] = _pattern[_phase];
				_phase = _phase + 1 == _pattern.Length ? 0 : _phase + 1;
			}
		}
	}
}
