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
  internal System.Func<float, float, float, float, string[]> KeysNear;
  internal System.Func<string, byte[]> Generate;
  internal System.Func<string, byte[], bool?> Verify;
  internal System.Func<bool> CanVerify;
  internal System.Func<SortedDictionary<string, string>> Parts;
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
}
