using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;

namespace Celeste.Mod.ClimbTrials.Replays.Codec;

/// <summary>
/// Codes bits against a learned chance, and numbers and bytes as runs of such bits.
/// Constructed to code a replay, given the bytes to decode one.
/// </summary>
internal sealed class Coder {

  /// <summary>
  /// Counts stop at 250, so they fit the byte counts in ChanceTable.
  /// </summary>
  private const int UpdatesAtSlowestRate = 250;
  private const int LengthPart = 0;
  private const int BitsPart = 1;
  private const int MaxBitLength = 32;

  // The bytes past the end of the coded replay that decoding reads as padding.
  private const int PaddingBytes = 3;

  public readonly bool Decoding;
  private readonly ChanceTable chances;

  private readonly byte[] input;
  private int bytesRead;
  private uint code;
  private uint high = uint.MaxValue;

  private uint low;
  private readonly List<byte> output = [];

  private static int[] BuildUpdateRates() {
    int[] rates = new int[UpdatesAtSlowestRate + 1];
    for (int updates = 0; updates <= UpdatesAtSlowestRate; updates++) {
      // For example 65536 / 1.5 = 43690 after no updates, 26214 after one, and 260 at the slowest
      // rate.
      rates[updates] = (int)Math.Floor(0x10000 / (updates + 1.5));
    }
    return rates;
  }

  // How far an observation moves the learned chance, as a fraction of 2^16: far at first, then
  // less with each update a context has had, down to the slowest rate.
  private static readonly int[] UpdateRates = BuildUpdateRates();

  public Coder(ChanceTable chances) {
    this.chances = chances;
  }

  public Coder(ChanceTable chances, byte[] codedBytes) {
    this.chances = chances;
    input = codedBytes;
    Decoding = true;
    // The 32-bit code is primed with the first four bytes.
    for (int index = 0; index < sizeof(uint); index++) {
      code = code << 8 | ReadByte();
    }
  }

  // Mixes one more part into a context hash.
  public static uint Extend(uint context, int part) {
    int mixed = ((int)context ^ 0x5BD1E995) * unchecked((int)0x9E3779B1) ^ part;
    mixed = (mixed ^ mixed >>> 15) * unchecked((int)0x85EBCA6B);
    return (uint)(mixed ^ mixed >>> 13);
  }

  // Codes one bit against the chance learned for its context, then learns from it. Returns the
  // bit, which is what decoding reads it back as.
  public int CodeBit(uint context, int bit) {
    int place = (int)context >>> 32 - ChanceTable.TableBits;
    // The chance is used at 12 bits and never at zero, so both sides keep some range.
    uint chanceOfOne = Math.Max(1, (uint)chances.ChanceOfOne[place] >> 4);

    // The one side gets range in proportion to the chance over 4096. For example, with low 0, high
    // 0xFFFFFFFF and a chance of 2048, split is 0x7FFFFFFF. One keeps [low, split] and zero keeps
    // [split + 1, high].
    uint split = low + (uint)((ulong)(high - low) * chanceOfOne >> 4 + 8);
    if (Decoding) {
      bit = code <= split ? 1 : 0;
    }
    if (bit == 1) {
      high = split;
    } else {
      low = split + 1;
    }
    // Learning and shifting run the same way in both directions, so the decoder tracks the
    // encoder's chances and range exactly.
    Learn(place, bit);
    // Once the top bytes of low and high agree, that byte is settled and can be moved out.
    while (((low ^ high) & 0xFF000000) == 0) {
      ShiftOutTopByte();
    }
    return bit;
  }

  public uint CodeNumber(uint context, uint value) {
    return CodeNumber(context, value, context);
  }

  // Codes whether a number is zero, then its bit length one bit at a time, then the bits below
  // its top one, each in the context of the bits before it.
  public uint CodeNumber(uint context, uint value, uint firstBitContext) {
    // The bit length, for example 3 for the value 5. Decoding starts from 0 and takes every bit
    // from CodeBit.
    int bitLength = Decoding ? 0 : MaxBitLength - BitOperations.LeadingZeroCount(value);
    if (CodeBit(firstBitContext, bitLength > 0 ? 1 : 0) == 0) {
      return 0;
    }
    uint lengthContext = Extend(context, LengthPart);
    int length = 1;
    for (; length < MaxBitLength; length++) {
      // The length is coded in unary: ones while below the length, then a zero. For 5, the ones
      // come at lengths 1 and 2 and the zero at 3. At 32 no closing zero is coded.
      if (CodeBit(Extend(lengthContext, length), length < bitLength ? 1 : 0) == 0) {
        break;
      }
    }

    uint bitsContext = Extend(Extend(context, BitsPart), length);
    uint prefix = 1;
    // The top bit is implied by prefix = 1. For 5 (101) the prefix goes 1, 2, 5.
    for (int place = length - 2; place >= 0; place--) {
      int bit = (int)value >> place & 1;
      prefix = prefix * 2 + (uint)CodeBit(Extend(bitsContext, (int)prefix), bit);
    }
    return prefix;
  }

  // Codes a byte from its top bit down, each bit in the context of the bits before it.
  public byte CodeByte(uint context, byte value) {
    int prefix = 1;
    for (int place = 7; place >= 0; place--) {
      prefix = prefix * 2 + CodeBit(Extend(context, prefix), value >> place & 1);
    }
    // Starting from 1, eight bits leave the prefix at 256..511, so subtracting 256 gives the
    // byte.
    return (byte)(prefix - 256);
  }

  public byte[] Finish() {
    // Decoding pads with 255, so it reads low's top byte followed by 0xFF bytes. That value is at
    // least low and below high, because their top bytes differ.
    output.Add((byte)(low >> 24));
    return [.. output];
  }

  public void CheckEnd() {
    // Encoding writes one byte per shift plus one at Finish. Decoding reads four up front plus one
    // per shift, so a matching replay is read to exactly Length + 3.
    if (bytesRead != input.Length + PaddingBytes) {
      throw new InvalidDataException("the coded replay has the wrong length");
    }
  }

  private uint ReadByte() {
    if (bytesRead >= input.Length + PaddingBytes) {
      throw new InvalidDataException("the coded replay ends too early");
    }
    int value = bytesRead < input.Length ? input[bytesRead] : 255;
    bytesRead++;
    return (uint)value;
  }

  private void Learn(int place, int bit) {
    int chanceOfOne = chances.ChanceOfOne[place];
    int rateStep = chances.UpdateCounts[place];
    int toward = (bit == 1 ? 0xFFFF : 0) - chanceOfOne;
    // The chance moves rate/65536 of the way toward 65535 or 0. For example, a first one from
    // 32768 gains 32767 * 43690 / 65536 = 21844, giving 54612.
    chances.ChanceOfOne[place] = (ushort)(chanceOfOne + (long)toward * UpdateRates[rateStep] / 0x10000);
    if (rateStep < UpdatesAtSlowestRate) {
      chances.UpdateCounts[place] = (byte)(rateStep + 1);
    }
  }

  private void ShiftOutTopByte() {
    if (Decoding) {
      code = code << 8 | ReadByte();
    } else {
      output.Add((byte)(high >> 24));
    }
    // Mod 2^32: the tops agree here, so nothing of the range is lost.
    low <<= 8;
    high = high << 8 | 0xFF;
  }
}
