using System;
using System.Collections.Generic;

namespace WorldCache
{
/// <summary>One cache consumer (plugin).</summary>
internal sealed class Stage
{
  internal string Id;
  internal string Owner;
  internal int Version;
  internal string ConfigHash = "";
  /// <summary>
  /// Deps starts empty rather than null.
  /// </summary>
  internal string[] Deps = new string[0];
  internal Func<float, float, float, float, string[]> KeysNear;
  internal Func<string, byte[]> Generate;
  internal Func<string, byte[], bool?> Verify;
  internal Func<bool> CanVerify;
  internal Func<SortedDictionary<string, string>> Parts;
  internal bool Builtin;
  internal bool WorldScoped;
  internal int Flags;
  /// <summary>
  /// State is volatile, so a write on one thread is seen by reads on other threads.
  /// </summary>
  internal volatile StageState State;
  internal string Signature;
  internal long Hits;
  internal long Misses;
  internal long Saves;
  internal string Title;
}

/// <summary>
/// Off is the default, so a stage is Off until it is checked; Waiting for its key, Checking its
/// cached pieces, Ready to serve.
/// </summary>
internal enum StageState { Off, Waiting, Checking, Ready }

/// <summary>Bits of Stage.Flags, handed to the encoder with each entry (Codec.Shuffle4 is bit 1).</summary>
internal static class StageFlags
{
  internal const int ServerWritable = 2;
}
}
