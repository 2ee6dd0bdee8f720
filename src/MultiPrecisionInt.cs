using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// This structures represents an unsigned arbitrarily sized number
/// </summary>
internal struct MultiPrecisionInt {
	public const int BitsPerWord = 64;
	const int BytesPerWord = 8;
	internal const int HalfWordBits = 32;

	internal const ulong AllBitsMask = 0xFFFFFFFFFFFFFFFFUL;
	internal const ulong LowerHalfMask = 0xFFFFFFFFUL;
	internal const ulong UpperHalfMask = 0xFFFFFFFF00000000UL;

	const int HexDigitsPerWord = 16;

	/// <summary>
	/// Copying the struct copies only this array reference, so SetBit, ClearAll and ClearBitsFrom
	/// on a copy also change the original; use Clone for an independent value. A default struct has
	/// no array at all.
	/// </summary>
	readonly ulong[] words;

	MultiPrecisionInt(int wordCount) {
		words = new ulong[wordCount];
	}

	/// <summary>
	/// The array is stored as given, not copied, and Words hands out the same array.
	/// </summary>
	public MultiPrecisionInt(ulong[] words) {
		this.words = words;
	}

	/// <summary>
	/// Creates zero value
	/// </summary>
	/// <param name="bitCount">Number of bits, allocated for this value</param>
	public static MultiPrecisionInt Create(int bitCount) {
		// bitCount must be a multiple of 64; 0 gives a number with no words.
		if (bitCount % MultiPrecisionInt.BitsPerWord > 0) {
			throw new ArgumentException("Bit size must be divisible by 64");
		}
		return new MultiPrecisionInt(bitCount / MultiPrecisionInt.BitsPerWord);
	}

	/// <summary>
	/// Creates a new number based on value provided by a specified function
	/// </summary>
	/// <param name="bitCount">Number of bits, allocated for this value</param>
	/// <param name="generator">Function that provides 64-bit chunks of the value</param>
	public static MultiPrecisionInt CreateFromGenerator(int bitCount, Func<ulong> generator) {
		MultiPrecisionInt result = MultiPrecisionInt.Create(bitCount);
		for (int i = 0; i < result.WordCount; i += 1) {
			result.words[i] = generator();
		}
		return result;
	}

	/// <summary>
	/// Creates a new number filled with pseudo random bytes
	/// </summary>
	/// <param name="bitCount">Number of bits, allocated for this value</param>
	/// <param name="filler">Function that provides specified number of pseudo
	/// or true random bytes</param>
	public static MultiPrecisionInt CreateFromFiller(int bitCount, Action<byte[]> filler) {
		// One buffer is reused; each word is read from it right after its own fill.
		byte[] buffer = new byte[MultiPrecisionInt.BytesPerWord];
		MultiPrecisionInt result = MultiPrecisionInt.Create(bitCount);
		for (int i = 0; i < result.WordCount; i += 1) {
			filler(buffer);
			result.words[i] = ByteWriter2.ReadUInt64(buffer, 0);
		}
		return result;
	}

	/// <summary>
	/// Creates a random number
	/// </summary>
	/// <param name="bitCount">Number of bits, allocated for this value</param>
	public static MultiPrecisionInt CreateRandom(int bitCount) {
		using (RNGCryptoServiceProvider random = new RNGCryptoServiceProvider()) {
			// All filling finishes inside the using block, before the provider is disposed.
			return MultiPrecisionInt.CreateFromFiller(bitCount, random.GetBytes);
		}
	}

	/// <summary>
	/// Creates a number from specified <paramref name="value"/> 64-bit value
	/// </summary>
	/// <param name="bitCount">Number of bits, allocated for this value</param>
	/// <param name="value">Value from which number should be created</param>
	public static MultiPrecisionInt CreateWithLowWord(int bitCount, ulong value) {
		MultiPrecisionInt result = MultiPrecisionInt.Create(bitCount);
		// Needs bitCount of at least 64, or word 0 does not exist.
		result.words[0] = value;

		return result;
	}

	/// <summary>
	/// Creates a number from another number
	/// </summary>
	/// <param name="bitCount">Number of bits, allocated for this value</param>
	/// <param name="source">Value from which number should be created</param>
	public static MultiPrecisionInt CreateResized(int bitCount, MultiPrecisionInt source) {
		MultiPrecisionInt result = MultiPrecisionInt.Create(bitCount);
		// Words beyond the new size are dropped and missing higher words stay zero, so shrinking
		// truncates the value.
		int copyCount = Math.Min(source.WordCount, result.WordCount);
		Array.Copy(source.words, result.words, copyCount);

		return result;
	}

	/// <summary>
	/// Creates a number where only a single bit is set
	/// </summary>
	/// <param name="bitCount">Number of bits, allocated for this value</param>
	/// <param name="bitIndex">Index of a bit that should be set</param>
	public static MultiPrecisionInt CreateWithBit(int bitCount, int bitIndex) {
		MultiPrecisionInt result = MultiPrecisionInt.Create(bitCount);
		// bitIndex must be below bitCount, or the word index is out of range.
		result.words[bitIndex / MultiPrecisionInt.BitsPerWord] = 1UL << (bitIndex % MultiPrecisionInt.BitsPerWord);

		return result;
	}

	/// <summary>
	/// Creates a number from little-endian byte array
	/// </summary>
	/// <param name="bitCount">Number of bits, allocated for this value</param>
	/// <param name="bytes">Bytes from which a value should be created</param>
	public static MultiPrecisionInt CreateFromBytes(int bitCount, Segment<byte> bytes) {
		MultiPrecisionInt result = MultiPrecisionInt.Create(bitCount);
		// Count / 8 whole words are read, then Count % 8 leftover bytes go into one more word; for
		// Count 20 that is words 0 and 1 plus four bytes in word 2. They must fit in bitCount bits.
		int wordIndex = bytes.Count / MultiPrecisionInt.BytesPerWord;

		for (int i = 0; i < wordIndex; i += 1) {
			result.words[i] = ByteWriter2.ReadUInt64(bytes.Array, bytes.Offset + i * MultiPrecisionInt.BytesPerWord);
		}

		int remainingBytes = bytes.Count % MultiPrecisionInt.BytesPerWord;
		if (remainingBytes > 0) {
			result.words[wordIndex] = ByteWriter2.ReadUInt64(bytes.Array, bytes.Offset + wordIndex * MultiPrecisionInt.BytesPerWord, remainingBytes);
		}

		return result;
	}

	/// <summary>
	/// Provides string with split numbers
	/// </summary>
	/// <param name="text">String value of number that should be split into chunks</param>
	/// <param name="chunkLength">Amount of characters to split by.
	/// 16 when number system is 16 - Hex</param>
	/// <param name="stopIndex">Index, starting from where there should be no string seperation</param>
	static IEnumerable<string> SplitChunks(string text, int chunkLength, int stopIndex) {
		//Chunks are taken from the end of the string, so the lowest digits come first
		int position;
		// For "0x" plus 20 digits (length 22, stopIndex 2) this yields text[6..21] first, then the
		// remainder (22 - 2) % 16 = 4 gives text[2..5], so the lowest word comes first.
		for (position = text.Length - chunkLength; position >= stopIndex; position -= chunkLength) {
			yield return text.Substring(position, chunkLength);
		}

		//The leading characters that are left form the last, shorter chunk
		int remainderLength = (text.Length - stopIndex) % chunkLength;
		if (remainderLength > 0) {
			yield return text.Substring(stopIndex, remainderLength);
		}
	}

	/// <summary>
	/// Creates a number from hexadecimal string
	/// </summary>
	/// <param name="bitCount">Amount of bits allocated for this value</param>
	/// <param name="text">String name</param>
	public static MultiPrecisionInt ParseHex(int bitCount, string text) {
		if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) {
			MultiPrecisionInt result = MultiPrecisionInt.Create(bitCount);
			int wordIndex = 0;
			// Each chunk fills the next higher word, so the digits must fit in bitCount bits or
			// wordIndex runs past the array and throws. Plain "0x" yields no chunks and leaves
			// zero.
			foreach (string chunk in MultiPrecisionInt.SplitChunks(text, MultiPrecisionInt.HexDigitsPerWord, 2)) {
				ulong word = ulong.Parse(chunk, NumberStyles.HexNumber);
				result.words[wordIndex++] = word;
			}

			return result;
		} else {
			throw new FormatException("Number format is not supported");
		}
	}

	public override bool Equals(object obj) {
		if (obj == null || obj.GetType() != typeof(MultiPrecisionInt)) {
			return false;
		}
		return this.CompareWords((MultiPrecisionInt)obj) == 0;
	}
	public static bool operator ==(MultiPrecisionInt n1, MultiPrecisionInt n2) {
		return n1.CompareWords(n2) == 0;
	}
	public static bool operator !=(MultiPrecisionInt n1, MultiPrecisionInt n2) {
		return !(n1 == n2);
	}
	public override int GetHashCode() {
		// Built from the values of the words, as Equals compares them; zero words add nothing.
		int hash = 0;
		if (words != null) {
			foreach (ulong word in words) {
				hash ^= word.GetHashCode();
			}
		}
		return hash;
	}

	/// <summary>
	/// Amount of bits allocated for this value
	/// </summary>
	public int BitLength { get { return words.Length * MultiPrecisionInt.BitsPerWord; } }

	/// <summary>
	/// Amount of 64-bit pieces allocated for this value
	/// </summary>
	public int WordCount { get { return words.Length; } }

	public ulong[] Words { get { return words; } }

	/// <summary>
	/// Provides bytes representing the value of the number
	/// </summary>
	public byte[] ToByteArray() {
		return this.ToByteArraySized(this.WordCount * MultiPrecisionInt.BytesPerWord);
	}

	public byte[] ToByteArraySized(int byteCount) {
		byte[] buffer = new byte[byteCount];
		this.CopyBytesTo(buffer, 0, byteCount);
		return buffer;
	}

	public void CopyBytesTo(byte[] buffer, int offset, int byteCount) {
		ArgumentChecks.CheckBuffer(buffer, "buf", offset, "offset", byteCount, "numBytes");
		if (byteCount % MultiPrecisionInt.BytesPerWord > 0) {
			throw new ArgumentException("numBytes must be divisible by 64");
		}

		// Writes the lowest byteCount / 8 words, so a smaller byteCount drops the high words;
		// byteCount must not exceed WordCount * 8.
		for (int i = 0; i < byteCount / MultiPrecisionInt.BytesPerWord; i += 1) {
			ulong word = words[i];
			ByteWriter2.WriteUInt64(buffer, offset + i * MultiPrecisionInt.BytesPerWord, word);
		}
	}

	public static string FormatHex(ulong[] values) {
		StringBuilder builder = new StringBuilder();
		builder.Append("0x");

		bool started = false;
		// Only the highest non-zero word is written without padding; every word below it is padded
		// to 16 digits so inner zero words keep their place, e.g. words {1, 0xab} give
		// "0xab0000000000000001".
		for (int i = values.Length - 1; i >= 0; i -= 1) {
			if (started) {
				builder.Append(values[i].ToString("x16"));
				continue;
			}

			if (values[i] > 0UL) {
				builder.Append(values[i].ToString("x"));
				started = true;
			}
		}

		//If every word was zero only the prefix has been written so far
		if (builder.Length == 2) {
			builder.Append("0");
		}

		return builder.ToString();
	}

	/// <summary>
	/// Provides string representing the value of the number
	/// </summary>
	public string ToHexString() {
		return MultiPrecisionInt.FormatHex(this.words);
	}

	public override string ToString() {
		return ToHexString();
	}

	/// <summary>
	/// Compares two numbers
	/// </summary>
	public int CompareWords(MultiPrecisionInt other) {
		return WordCopier.Compare(this.words, other.words);
	}

	/// <summary>
	/// Provides a deep copy of this value
	/// </summary>
	public MultiPrecisionInt Clone() {
		ulong[] copy = (ulong[])this.words.Clone();
		return new MultiPrecisionInt(copy);
	}

	/// <summary>
	/// Sets a bit to one value at specified index
	/// </summary>
	public void SetBit(int bitIndex) {
		this.words[bitIndex / MultiPrecisionInt.BitsPerWord] |= 1UL << (bitIndex % MultiPrecisionInt.BitsPerWord);
	}

	/// <summary>
	/// Clears all value
	/// </summary>
	public void ClearAll() {
		Array.Clear(this.words, 0, this.WordCount);
	}

	/// <summary>
	/// Truncates number, making all bits starting from specified index zero
	/// </summary>
	public void ClearBitsFrom(int bitIndex) {
		int bitOffset = bitIndex % MultiPrecisionInt.BitsPerWord;
		int wordIndex = bitIndex / MultiPrecisionInt.BitsPerWord;

		//If the number is not dividable by 64 we want to clear
		//all unrequired bits in this chunk. Otherwise whole chunk
		//with index wordIndex should be cleared
		if (bitOffset == 0) {
			for (int i = wordIndex; i < this.WordCount; i += 1) {
				this.words[i] = 0;
			}
		} else {
			for (int i = wordIndex + 1; i < this.WordCount; i += 1) {
				this.words[i] = 0;
			}
			// Keeps only the low bitOffset bits; for bitIndex 70, wordIndex is 1 and the mask is
			// AllBitsMask >> 58 = 0x3F, so bits 0 to 5 stay.
			this.words[wordIndex] &= MultiPrecisionInt.AllBitsMask >> (MultiPrecisionInt.BitsPerWord - bitOffset);
		}
	}
}
