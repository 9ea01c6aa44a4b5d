using BepInEx;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace WorldCache
{
	// One store per world. A background thread writes and deletes, so the game gets the
	// snapshot of the entry in memory back first.
	internal sealed class Store
	{
		private static string baseFolder;

		private const int IndexMagic = 0x31494357; // "WCI1"

		/// <summary>
		/// Size is the encoded length on disk, and LastUse is in UTC ticks.
		/// </summary>
		private sealed class Entry
		{
			internal long Size;
			internal long LastUse;
		}

		/// <summary>
		/// One snapshot waiting for the writer. Write compares it by reference to tell whether it
		/// is still current.
		/// </summary>
		private sealed class Pending
		{
			internal string Key;
			internal string Revision;
			internal byte[] Raw;
			internal int Flags;
		}

		internal static string BaseFolder
		{
			get
			{
				if (baseFolder != null) return baseFolder;
				// Only a successful lookup is cached, so the fallback path is built again on every
				// call.
				try { return baseFolder = Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Legacy), "worldcache"); }
				catch (Exception) { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow", "IronGate", "Valheim", "worldcache"); }
			}
		}

		internal readonly string Root;
		internal readonly string Name;

		private readonly ConcurrentDictionary<string, Entry> index = new ConcurrentDictionary<string, Entry>(StringComparer.Ordinal);
		private readonly ConcurrentDictionary<string, Pending> pending = new ConcurrentDictionary<string, Pending>(StringComparer.Ordinal);
		private readonly ConcurrentQueue<Action> work = new ConcurrentQueue<Action>();
		private readonly AutoResetEvent signal = new AutoResetEvent(false);
		private readonly Thread writer;
		private volatile bool stopping;
		/// <summary>
		/// Sum of the index sizes of this world. others holds the bytes of the other world folders.
		/// </summary>
		private long total;
		private long others;
		private long pendingBytes;
		private DateTime nextIndexSave = DateTime.UtcNow.AddMinutes(2);
		/// <summary>
		/// Set when the index differs from index.bin, and cleared only by a successful save.
		/// </summary>
		private bool dirty;
		internal Action<string, long> Written;

		internal long Total { get { return Interlocked.Read(ref total); } }

		internal long Others { get { return Interlocked.Read(ref others); } }

		internal long PendingBytes { get { return Interlocked.Read(ref pendingBytes); } }

		internal int PendingCount { get { return pending.Count; } }

		internal int Count { get { return index.Count; } }

		internal Store(string name)
		{
			Name = name;
			Root = Path.Combine(BaseFolder, name);
			Directory.CreateDirectory(Root);
			try { LoadIndex(); }
			catch (Exception ex) { Plugin.Warn("index: " + ex.Message); }
			writer = new Thread(Run) { Name = "WorldCache writer", IsBackground = true, Priority = ThreadPriority.BelowNormal };
			writer.Start();
		}

		private static string Rel(string stage, string key) { return Folder(stage) + "/" + Codec.FileName(key); }

		/// <summary>
		/// Characters other than letters, digits, '.', '-' and '_' become '_', so "a b/c" gives
		/// "a_b_c". Different stages can share one folder.
		/// </summary>
		internal static string Folder(string stage) { return new string(stage.Select(c => char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_' ? c : '_').ToArray()); }

		private string Full(string rel) { return Path.Combine(Root, rel.Replace('/', Path.DirectorySeparatorChar)); }

		/// <summary>The stored content, or null. Can also be found in the pending writes.</summary>
		internal byte[] Load(string stage, string key, string revision)
		{
			var rel = Rel(stage, key);
			Pending p;
			if (pending.TryGetValue(rel, out p))
			{
				// A pending snapshot of another revision counts as a miss. A null revision matches
				// only an empty one.
				if (!string.Equals(p.Revision, revision ?? "", StringComparison.Ordinal)) return null;
				// The caller gets a copy, so it cannot change the bytes still queued for writing.
				return (byte[])p.Raw.Clone();
			}
			var path = Full(rel);
			byte[] raw;
			try
			{
				using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024))
					raw = Codec.Decode(f, revision);
			}
			catch (FileNotFoundException) { return null; }
			catch (DirectoryNotFoundException) { return null; }
			catch (IOException ex) when (!(ex is EndOfStreamException)) { Plugin.Debug("read " + rel + ": " + ex.Message); return null; }
			catch (Exception ex) when (ex is InvalidDataException || ex is EndOfStreamException || ex is ArgumentException)
			{
				Plugin.Warn("damaged cache entry " + rel + " (" + ex.Message + "), dropped");
				Invalidate(stage, key);
				return null;
			}
			if (raw == null) return null;
			// Updates LastUse so that eviction removes the entries unused the longest first.
			// An entry the writer took out meanwhile is not added back.
			Entry used;
			if (index.TryGetValue(rel, out used)) used.LastUse = DateTime.UtcNow.Ticks;
			dirty = true;
			return raw;
		}

		/// <summary>Written or waiting to be written.</summary>
		internal bool Has(string stage, string key)
		{
			var rel = Rel(stage, key);
			return pending.ContainsKey(rel) || index.ContainsKey(rel);
		}

		/// <summary>Some entries of a stage, picked at random.</summary>
		internal List<string> SampleFiles(string stage, int count, Random random)
		{
			var prefix = Folder(stage) + "/";
			var all = index.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList();
			var result = new List<string>();
			// Drawn without repeats. A stage with fewer entries than count gives all of them.
			while (result.Count < count && all.Count > 0)
			{
				int i = random.Next(all.Count);
				result.Add(all[i]);
				all.RemoveAt(i);
			}
			return result;
		}

		/// <summary>An entry of this world, by its path from this folder.</summary>
		internal byte[] LoadFile(string rel, string revision, out string key)
		{
			key = null;
			try
			{
				using (var f = new FileStream(Full(rel), FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024))
					return Codec.Decode(f, revision, out key);
			}
			catch { return null; }
		}

		/// <summary>What the entries of a stage weigh on disk.</summary>
		internal long StageBytes(string stage)
		{
			var prefix = Folder(stage) + "/";
			long bytes = 0;
			foreach (var kv in index) if (kv.Key.StartsWith(prefix, StringComparison.Ordinal)) bytes += kv.Value.Size;
			return bytes;
		}

		/// <summary>What the entries weigh on disk, per stage folder.</summary>
		internal Dictionary<string, long> BytesByFolder()
		{
			var result = new Dictionary<string, long>(StringComparer.Ordinal);
			foreach (var kv in index)
			{
				var slash = kv.Key.IndexOf('/');
				// A key without '/' counts as a folder of its own.
				var folder = slash > 0 ? kv.Key.Substring(0, slash) : kv.Key;
				long size;
				result.TryGetValue(folder, out size);
				result[folder] = size + kv.Value.Size;
			}
			return result;
		}

		/// <summary>Returns at once. The compression and the write happen on the writer thread.</summary>
		internal void Save(string stage, string key, string revision, byte[] raw, int flags)
		{
			if (stopping || raw == null) return;
			var rel = Rel(stage, key);
			var p = new Pending { Key = key, Revision = revision ?? "", Raw = raw, Flags = flags };
			Pending old = null;
			// pendingBytes counts only the latest snapshot per key, so the replaced one is
			// subtracted. The swap is atomic, so a snapshot the writer removes meanwhile is not
			// subtracted twice.
			pending.AddOrUpdate(rel, _ => { old = null; return p; }, (_, o) => { old = o; return p; });
			if (old != null) Interlocked.Add(ref pendingBytes, -old.Raw.Length);
			Interlocked.Add(ref pendingBytes, raw.Length);
			// Every Save queues a write. The ones overtaken by a newer snapshot return without
			// writing.
			Enqueue(() => Write(rel, p));
		}

		/// <summary>Takes an entry out, so the next snapshot replaces it. A pending write of it is dropped.</summary>
		internal void Invalidate(string stage, string key)
		{
			var rel = Rel(stage, key);
			Pending old;
			if (pending.TryRemove(rel, out old)) Interlocked.Add(ref pendingBytes, -old.Raw.Length);
			Enqueue(() => Delete(rel));
		}

		internal void DeleteStage(string stage)
		{
			var prefix = Folder(stage) + "/";
			foreach (var k in pending.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList())
			{
				Pending p;
				if (pending.TryRemove(k, out p)) Interlocked.Add(ref pendingBytes, -p.Raw.Length);
			}
			Enqueue(() =>
			{
				foreach (var k in index.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList()) Delete(k);
				TryDeleteFolder(Path.Combine(Root, Folder(stage)));
				dirty = true;
			});
		}

		/// <summary>Deletes all entries and the subfolders of this world. Other worlds are not touched.</summary>
		internal void Clear(Action done)
		{
			foreach (var k in pending.Keys.ToList())
			{
				Pending p;
				if (pending.TryRemove(k, out p)) Interlocked.Add(ref pendingBytes, -p.Raw.Length);
			}
			Enqueue(() =>
			{
				foreach (var k in index.Keys.ToList()) Delete(k);
				// Only subfolders are deleted. The index, the lock and meta.txt in Root stay, and
				// the index is rewritten without the deleted entries.
				foreach (var dir in SafeDirectories(Root)) TryDeleteFolder(dir);
				dirty = true;
				SaveIndex();
				if (done != null) done();
			});
		}

		internal void ClearOthers(Action done)
		{
			Enqueue(() =>
			{
				foreach (var dir in SafeDirectories(BaseFolder))
					if (!string.Equals(Path.GetFileName(dir), Name, StringComparison.OrdinalIgnoreCase)) TryDeleteFolder(dir);
				// Set to zero even if some folders could not be deleted.
				Interlocked.Exchange(ref others, 0);
				if (done != null) done();
			});
		}

		internal void Enqueue(Action action) { work.Enqueue(action); signal.Set(); }

		internal void Trim() { Enqueue(Evict); }

		internal void AfterWrites(Action action) { Enqueue(action); }

		private void Write(string rel, Pending p)
		{
			Pending cur;
			if (!pending.TryGetValue(rel, out cur) || !ReferenceEquals(cur, p)) return; // A newer snapshot or an invalidation has overruled this.
			var path = Full(rel);
			long size;
			try
			{
				var encoded = Codec.Encode(p.Raw, p.Key, p.Revision, p.Flags, stopping);
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				var tmp = path + ".tmp";
				File.WriteAllBytes(tmp, encoded);
				// The target is deleted first because File.Move does not overwrite. A quit between
				// the two steps leaves only the .tmp, which an index rebuild deletes.
				if (File.Exists(path)) File.Delete(path);
				File.Move(tmp, path);
				size = encoded.Length;
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { Plugin.Warn("not written " + rel + ": " + ex.Message); size = -1; }
			// Removes the pending item only while it is still this snapshot. A newer Save of the
			// same key keeps its entry and its bytes in pendingBytes.
			if (((ICollection<KeyValuePair<string, Pending>>)pending).Remove(new KeyValuePair<string, Pending>(rel, p)))
				Interlocked.Add(ref pendingBytes, -p.Raw.Length);
			if (size < 0) return;
			// delta starts as the full size for a new entry, and the update turns it into the
			// change. Rewriting a 300-byte entry as 500 bytes adds 200 to total.
			long now = DateTime.UtcNow.Ticks, delta = size;
			index.AddOrUpdate(rel,
				_ => new Entry { Size = size, LastUse = now },
				(_, e) => { delta = size - e.Size; e.Size = size; e.LastUse = now; return e; });
			Interlocked.Add(ref total, delta);
			dirty = true;
			var slash = rel.IndexOf('/');
			if (Written != null) Written(slash > 0 ? rel.Substring(0, slash) : rel, delta);
			Evict();
		}

		private void Delete(string rel)
		{
			try { File.Delete(Full(rel)); }
			catch (DirectoryNotFoundException) { }
			// A file that stays on the disk stays in the index and in the total.
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { Plugin.Warn("not deleted " + rel + ": " + ex.Message); return; }
			Forget(rel);
			dirty = true;
		}

		private void Forget(string rel)
		{
			Entry e;
			if (index.TryRemove(rel, out e)) Interlocked.Add(ref total, -e.Size);
		}

		/// <summary>
		/// Above the limit: First whole worlds not opened for the longest, then individual files of this one.
		/// 90 percent of the limit is the target, so this does not run again on the very next file.
		/// </summary>
		private void Evict()
		{
			var limit = Plugin.LimitBytes;
			if (Total + Others <= limit) return;
			// With a limit of 1000 MB, trimming stops at 900 MB.
			var target = (long)(limit * 0.9);
			if (Others > 0)
			{
				foreach (var w in OtherWorlds().OrderBy(w => w.LastOpened))
				{
					if (Total + Others <= target) break;
					TryDeleteFolder(w.Path);
					Interlocked.Add(ref others, -w.Bytes);
					Plugin.Log("limit " + Plugin.Megabytes(limit) + ": cache of world " + Path.GetFileName(w.Path) + " removed (" + Plugin.Megabytes(w.Bytes) + ")");
				}
				if (Total + Others <= target) return;
				// Recounted from disk, because folders that failed to delete still take space.
				Interlocked.Exchange(ref others, Math.Max(0, OtherWorlds().Sum(w => w.Bytes)));
			}
			long before = Total;
			int removed = 0;
			foreach (var kv in index.ToArray().OrderBy(kv => kv.Value.LastUse))
			{
				if (Total + Others <= target) break;
				// An entry with a write queued is skipped, since that write would add it back.
				if (pending.ContainsKey(kv.Key)) continue;
				Delete(kv.Key);
				removed++;
			}
			if (removed > 0) Plugin.Log("limit " + Plugin.Megabytes(limit) + ": " + removed + " entries unused the longest removed (" + Plugin.Megabytes(before - Total) + ")");
		}

		private void Run()
		{
			while (true)
			{
				Action action;
				if (work.TryDequeue(out action))
				{
					try { action(); }
					catch (Exception ex) { Plugin.Warn("writer: " + ex); }
					continue;
				}
				// The loop ends only once the queue is empty, so Close drains what was queued
				// before it.
				if (stopping && work.IsEmpty) break;
				// While the index is dirty, it is saved at most once every two minutes.
				if (dirty && DateTime.UtcNow > nextIndexSave) { SaveIndex(); nextIndexSave = DateTime.UtcNow.AddMinutes(2); }
				signal.WaitOne(1000);
			}
			// The index is saved before open.lock is deleted. A folder without the lock therefore
			// has an index that matches its files.
			SaveIndex();
			try { File.Delete(Path.Combine(Root, "open.lock")); } catch { }
		}

		/// <summary>On quitting: Finishes the queue within the time, then the rest is generated again next time.</summary>
		internal void Close(int waitMs)
		{
			stopping = true;
			signal.Set();
			// With waitMs of 0 this returns at once, and the background writer carries on until
			// the process ends.
			if (waitMs > 0 && !writer.Join(waitMs)) Plugin.Log(PendingCount + " cache entries not written on quitting (generated again next time)");
		}

		internal bool Writing { get { return writer.IsAlive; } }

		internal bool WaitWriter(int ms) { return writer.Join(ms); }

		// The index: One file beside the entries, so a start finds its files without searching the folder.
		// If it is missing or damaged, the files are looked through once.
		private void LoadIndex()
		{
			var path = Path.Combine(Root, "index.bin");
			var mark = Path.Combine(Root, "open.lock");
			// A mark from the last time means no clean quit: The entries exist, the index may lag behind them.
			var hadMark = File.Exists(mark);
			File.WriteAllText(mark, DateTime.UtcNow.ToString("o"));
			bool ok = false;
			if (!hadMark && File.Exists(path))
			{
				try
				{
					using (var r = new BinaryReader(File.OpenRead(path)))
					{
						if (r.ReadInt32() != IndexMagic) throw new InvalidDataException("not an index");
						// Total bytes and save time are skipped here. Worlds() reads them as the
						// size and last-opened time of other worlds.
						r.ReadInt64();
						r.ReadInt64();
						int count = r.ReadInt32();
						for (int i = 0; i < count; i++)
						{
							var rel = r.ReadString();
							long size = r.ReadInt64(), last = r.ReadInt64();
							// TryAdd means a key repeated in the file is counted in total only
							// once.
							if (index.TryAdd(rel, new Entry { Size = size, LastUse = last })) Interlocked.Add(ref total, size);
						}
					}
					ok = true;
				}
				catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is EndOfStreamException)
				{
					Plugin.Warn("index unreadable, rebuilt: " + ex.Message);
					// Partly read entries are dropped so the scan below starts from an empty
					// index.
					index.Clear();
					Interlocked.Exchange(ref total, 0);
				}
			}
			if (!ok)
			{
				foreach (var tmp in SafeFiles(Root, "*.tmp")) try { File.Delete(tmp); } catch { }
				foreach (var file in SafeFiles(Root, "*.wce"))
				{
					var fi = new FileInfo(file);
					// The key uses '/' like Rel so scanned files match the keys used elsewhere.
					var rel = file.Substring(Root.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');
					if (index.TryAdd(rel, new Entry { Size = fi.Length, LastUse = fi.LastWriteTimeUtc.Ticks })) Interlocked.Add(ref total, fi.Length);
				}
				dirty = true;
				if (hadMark) Plugin.Log("index rebuilt after an unfinished session: " + index.Count + " entries, " + Plugin.Megabytes(Total));
			}
			Interlocked.Exchange(ref others, Worlds().Where(w => !string.Equals(Path.GetFileName(w.Path), Name, StringComparison.OrdinalIgnoreCase)).Sum(w => w.Bytes));
			// This runs inside the constructor before the writer thread starts, so it is not
			// competing with queued work.
			Evict();
		}

		private void SaveIndex()
		{
			try
			{
				var path = Path.Combine(Root, "index.bin");
				var tmp = path + ".tmp";
				var snapshot = index.ToArray();
				using (var w = new BinaryWriter(File.Create(tmp)))
				{
					w.Write(IndexMagic);
					w.Write(snapshot.Sum(e => e.Value.Size));
					w.Write(DateTime.UtcNow.Ticks);
					w.Write(snapshot.Length);
					foreach (var e in snapshot) { w.Write(e.Key); w.Write(e.Value.Size); w.Write(e.Value.LastUse); }
				}
				if (File.Exists(path)) File.Delete(path);
				File.Move(tmp, path);
				dirty = false;
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { Plugin.Warn("index not saved: " + ex.Message); }
		}

		private IEnumerable<WorldInfo> OtherWorlds() { return Worlds().Where(w => !string.Equals(Path.GetFileName(w.Path), Name, StringComparison.OrdinalIgnoreCase)); }

		/// <summary>What the worlds in the cache folder weigh, from their index or, without one, from the files.</summary>
		internal static List<WorldInfo> Worlds()
		{
			var result = new List<WorldInfo>();
			foreach (var dir in SafeDirectories(BaseFolder))
			{
				var info = new WorldInfo { Path = dir };
				var mark = Path.Combine(dir, "index.bin");
				bool counted = false;
				// A world with open.lock is open or did not quit cleanly, so its index header is
				// not trusted and its files are summed.
				if (File.Exists(mark) && !File.Exists(Path.Combine(dir, "open.lock")))
					try { using (var r = new BinaryReader(File.OpenRead(mark))) if (r.ReadInt32() == IndexMagic) { info.Bytes = r.ReadInt64(); info.LastOpened = r.ReadInt64(); counted = true; } }
					catch { }
				if (!counted)
				{
					foreach (var file in SafeFiles(dir, "*.wce")) try { info.Bytes += new FileInfo(file).Length; } catch { }
					try { info.LastOpened = Directory.GetLastWriteTimeUtc(dir).Ticks; } catch { }
				}
				result.Add(info);
			}
			return result;
		}

		internal struct WorldInfo { internal string Path; internal long Bytes; internal long LastOpened; }

		internal static void TryDeleteFolder(string dir)
		{
			try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { Plugin.Warn("not deleted " + dir + ": " + ex.Message); }
		}

		private static IEnumerable<string> SafeDirectories(string dir)
		{
			try { return Directory.Exists(dir) ? Directory.GetDirectories(dir) : new string[0]; } catch { return new string[0]; }
		}

		private static IEnumerable<string> SafeFiles(string dir, string pattern)
		{
			try { return Directory.Exists(dir) ? Directory.GetFiles(dir, pattern, SearchOption.AllDirectories) : new string[0]; } catch { return new string[0]; }
		}

		/// <summary>Per-world meta data beside the index. Missing or unreadable gives an empty set.</summary>
		internal Dictionary<string, string> ReadMeta()
		{
			var result = new Dictionary<string, string>(StringComparer.Ordinal);
			// Lines without '=' or with an empty key are skipped.
			try { var p = Path.Combine(Root, "meta.txt"); if (File.Exists(p)) foreach (var line in File.ReadAllLines(p)) { var i = line.IndexOf('='); if (i > 0) result[line.Substring(0, i)] = line.Substring(i + 1); } }
			catch (IOException ex) { Plugin.Warn("meta.txt unreadable: " + ex.Message); }
			return result;
		}

		internal void WriteMeta(Dictionary<string, string> meta)
		{
			try
			{
				var p = Path.Combine(Root, "meta.txt"); var tmp = p + ".tmp";
				// Line breaks in values are replaced so each pair stays on one line. ReadMeta
				// splits at the first '=', so values may contain '=' but keys may not.
				File.WriteAllLines(tmp, meta.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value.Replace('\n', ' ').Replace('\r', ' ')));
				if (File.Exists(p)) File.Delete(p);
				File.Move(tmp, p);
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { Plugin.Warn("meta.txt not written: " + ex.Message); }
		}
	}
}
