using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;

namespace WorldCache;

/// <summary>   The parts of the stages' keys: the world, the loaded mods and the mods patching the generation or the map.  </summary>
internal static class WorldKey
{
    /// <summary>
    ///     The world's own part of the key.</summary>
    /// <param name="world">    The world.</param>
    /// <returns>
    ///     The seed, uid, versions and starting keys of the world.</returns>
    internal static SortedDictionary<string, string> World(World world) => new SortedDictionary<string, string>(StringComparer.Ordinal)
    {
	    ["world:seed"] = world.m_seed.ToString(CultureInfo.InvariantCulture),
	    ["world:seedName"] = world.m_seedName ?? "",
	    ["world:uid"] = world.m_uid.ToString(CultureInfo.InvariantCulture),
	    ["world:version"] = world.m_worldVersion.ToString(),
	    ["world:game"] = Version.GetVersionString(false),
	    ["world:keys"] = string.Join(",", (world.m_startingGlobalKeys ?? new List<string>()).OrderBy(k => k, StringComparer.Ordinal))
    };

    /// <summary>
    ///     The mods patching the world generation, each under "gen:" and its id.</summary>
    internal static SortedDictionary<string, string> Generation() => Patches("gen:", IsGeneration);

    /// <summary>
    ///     Whether a patched method takes part in the world generation.</summary>
    private static bool IsGeneration(MethodBase m)
    {
	    // Methods named "RPC_…" or containing "GlobalKey" are dropped before the type checks, so
	    // they never count, even on WorldGenerator or HeightmapBuilder.
	    string name = m.Name;
	    if (name.StartsWith("RPC_", StringComparison.Ordinal) || name.IndexOf("GlobalKey", StringComparison.Ordinal) >= 0)
		    return false;
	    if (m.DeclaringType == typeof(WorldGenerator) || m.DeclaringType == typeof(HeightmapBuilder))
		    return true;
	    // From Heightmap only Generate counts; from ZoneSystem only SpawnZone, the Generate* and
	    // Place* methods and the three ground queries.
	    if (m.DeclaringType == typeof(Heightmap)) return name == "Generate";
	    return m.DeclaringType == typeof(ZoneSystem) && (name == "SpawnZone" || name.StartsWith("Generate", StringComparison.Ordinal) ||
	                                                     name.StartsWith("Place", StringComparison.Ordinal) || name == "GetGroundHeight" || name == "GetSolidHeight" ||
	                                                     name == "GetGroundData");
    }

    /// <summary>   The mods patching the drawing of the world map, each under "map:" and its id.    </summary>
    internal static SortedDictionary<string, string> Map() => Patches("map:",
	    delegate(MethodBase m) { return m.DeclaringType == typeof(Minimap) && MapMethods.Contains(m.Name); });

    /// <summary>   The loaded mods and their versions.  </summary>
    internal static SortedDictionary<string, string> Mods()
    {
	    // Ordinal sorting keeps the order the same from run to run, which the signature hash
	    // depends on.
	    SortedDictionary<string, string> result = new SortedDictionary<string, string>(StringComparer.Ordinal);
	    foreach (PluginInfo plugin in Chainloader.PluginInfos.Values)
	    {
		    string guid = plugin.Metadata.GUID;
		    // This add-on and the ignored mods never enter the key.
		    if (guid == Plugin.Guid || Ignored(guid)) continue;
		    result["mod:" + guid] = plugin.Metadata.Version.ToString();
	    }
	    return result;
    }

    /// <summary>
    ///     Whether the mod is left out of the key.</summary>
    private static bool Ignored(string guid) => Plugin.IgnoredMods.Contains(guid);

    /// <summary>   The owners of patches on the wanted methods, each with its version, settings hash and patched methods.    </summary>
    /// <param name="prefix">   Put before each owner's id.  </param>
    /// <param name="wanted">   Which patched methods count.  </param>
    private static  SortedDictionary<string, string> Patches(string prefix, Func<MethodBase, bool> wanted)
    {
	    Dictionary<string, SortedSet<string>> who = new Dictionary<string, SortedSet<string>>(StringComparer.Ordinal);
	    Dictionary<string, PluginInfo> plugins = new Dictionary<string, PluginInfo>(StringComparer.Ordinal);
	    // Works on a copy of the patched-method list.
	    foreach (MethodBase method in Harmony.GetAllPatchedMethods().ToList())
	    {
		    // Methods without a declaring type are skipped, since the entry text below uses its
		    // name.
		    if (method?.DeclaringType == null || !wanted(method)) continue;
		    Patches patches = Harmony.GetPatchInfo(method);
		    if (patches == null) continue;
		    foreach (Patch patch in patches.Prefixes.Concat(patches.Postfixes).Concat(patches.Transpilers).Concat(patches.Finalizers))
		    {
			    Assembly assembly = patch.PatchMethod?.DeclaringType?.Assembly;
			    // Patches from this add-on's own assembly never count.
			    if (assembly == typeof(Plugin).Assembly) continue;
			    PluginInfo plugin = PluginOf(assembly);
			    // A patch not traced to a loaded plugin is keyed by its Harmony owner as
			    // "harmony:<owner>"; it gets version "?" and no settings hash.
			    string guid = plugin != null ? plugin.Metadata.GUID : "harmony:" + patch.owner;
			    if (Ignored(guid)) continue;
			    if (plugin != null) plugins[guid] = plugin;
			    // One sorted set per owner, so a prefix and a postfix on the same method add one
			    // name, e.g. "ZoneSystem.SpawnZone".
			    if (!who.TryGetValue(guid, out SortedSet<string> set)) who[guid] = set = 
				    new SortedSet<string>(StringComparer.Ordinal);
			    set.Add(method.DeclaringType.Name + "." + method.Name);
		    }
	    }
	    SortedDictionary<string, string> result = new SortedDictionary<string, string>(StringComparer.Ordinal);
	    foreach (KeyValuePair<string, SortedSet<string>> entry in who)
	    {
		    string version = "?";
		    string config = "";
		    if (plugins.TryGetValue(entry.Key, out PluginInfo plugin))
		    {
			    version = plugin.Metadata.Version.ToString();
			    // Owners for which Stages.IsRegistrant is true get no settings hash, so changing
			    // their settings leaves this entry as it was.
			    if (!Stages.IsRegistrant(entry.Key)) config = " cfg " + ConfigHash(plugin);
		    }
		    // Example value: "1.2.0 cfg 3f9a0c1d [Heightmap.Generate,ZoneSystem.SpawnZone]" under
		    // the key prefix + owner.
		    result[prefix + entry.Key] = version + config + " [" + string.Join(",", entry.Value) + "]";
	    }
	    return result;
    }

    /// <summary>   The plugins, by their assembly.  </summary>
    private static readonly Dictionary<Assembly, PluginInfo> byAssembly = new Dictionary<Assembly, PluginInfo>();

    /// <summary>   The loaded plugin whose instance comes from the assembly, or null.   </summary>
    internal static PluginInfo PluginOf(Assembly assembly)
    {
	    if (assembly == null) return null;
	    // A cached null is searched again, so a plugin whose instance appears later is still
	    // found.
	    if (byAssembly.TryGetValue(assembly, out PluginInfo plugin) && plugin != null) return plugin;
	    PluginInfo found = null;
	    foreach (PluginInfo candidate in Chainloader.PluginInfos.Values)
		    if (candidate.Instance != null && candidate.Instance.GetType().Assembly == assembly)
		    {
			    found = candidate;
			    break;
		    }
	    byAssembly[assembly] = found;
	    return found;
    }

    /// <summary>   A short hash of the plugin's settings.   </summary>
    private static string ConfigHash(PluginInfo plugin)
    {
	    try
	    {
		    ConfigFile config = plugin.Instance?.Config;
		    // "-" when the plugin has no instance or no settings file.
		    if (config == null) return "-";
		    List<string> entries = new List<string>();
		    foreach (ConfigDefinition key in config.Keys.ToList())
		    {
			    ConfigEntryBase entry = config[key];
			    // Invariant culture keeps numbers the same on every locale, e.g. 0.5 is always
			    // "0.5".
			    entries.Add(key.Section + "/" + key.Key + "=" +
			                Convert.ToString(entry?.BoxedValue, CultureInfo.InvariantCulture));
		    }
		    // Sorted, so the order of the settings does not change the hash.
		    entries.Sort(StringComparer.Ordinal);
		    return Codec.Hash(string.Join("\n", entries)).Substring(0, 8);
	    }
	    catch (Exception e)
	    {
		    // Any failure still yields a fixed text, e.g. "err:NullReferenceException", so the key
		    // can still be built.
		    return "err:" + e.GetType().Name;
	    }
    }

    /// <summary>   The hash of the parts, in their order: the key that is stored and compared.   </summary>
    /// <param name="groups">   The parts of the key.    </param>
    internal static string Signature(params IDictionary<string, string>[] groups) =>
        Codec.Hash(string.Join("\n", groups.SelectMany(g => g).Select(kv => kv.Key + "=" + kv.Value)));

    /// <summary>
    ///     The parts as one line of text, as meta.txt keeps them.</summary>
    internal static string Serialize(IDictionary<string, string> parts) =>
        string.Join("\x1F", parts.Select(kv => kv.Key + "\x1E" + kv.Value));

    /// <summary>
    ///     The parts read back from the text Serialize makes.</summary>
    internal static Dictionary<string, string> Deserialize(string text)
    {
	    Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.Ordinal);
	    // Null or empty text gives an empty dictionary.
	    if (string.IsNullOrEmpty(text)) return result;
	    foreach (string entry in text.Split('\x1F'))
	    {
		    int separator = entry.IndexOf('\x1E');
		    // Entries without a separator or with an empty name are skipped; the value is
		    // everything after the first separator, and a repeated name keeps the last value.
		    if (separator > 0) result[entry.Substring(0, separator)] = entry.Substring(separator + 1);
	    }
	    return result;
    }

    /// <summary>   What changed from the parts before to the parts now, in words for the log.     </summary>
    internal static string Describe(IDictionary<string, string> before, IDictionary<string, string> now)
    {
	    List<string> changes = new List<string>();
	    foreach (KeyValuePair<string, string> entry in now)
	    {
		    if (!before.TryGetValue(entry.Key, out string was)) changes.Add(Name(entry.Key) + " добавлен (" + entry.Value + ")");
		    else if (was != entry.Value) changes.Add(Name(entry.Key) + ": " + was + " → " + entry.Value);
	    }
	    foreach (KeyValuePair<string, string> entry in before)
	    {
		    if (!now.ContainsKey(entry.Key)) changes.Add(Name(entry.Key) + " убран");
	    }
	    // Lists additions first, then changes, then removals, e.g. "мод example.mod: 1.0 → 1.1;
	    // мир/seed убран".
	    return changes.Count == 0 ? "(нет различий)" : string.Join("; ", changes);
    }

    /// <summary>   The key of a part in words.     </summary>
    private static string Name(string part)
    {
	    // Splits at the first colon only: "gen:harmony:abc" becomes prefix "gen" and name
	    // "harmony:abc". Text without a prefix before a colon comes back unchanged.
	    int colon = part.IndexOf(':');
	    string prefix = colon > 0 ? part.Substring(0, colon) : "";
	    string name = colon > 0 ? part.Substring(colon + 1) : part;
	    switch (prefix)
	    {
		    case "gen":
			    return "мод генерации " + name;
		    case "map":
			    return "мод карты " + name;
		    case "mod":
			    return "мод " + name;
		    case "world":
			    return "мир/" + name;
		    default: return part;
	    }
    }

    /// <summary>
    ///     The mods patching the generation now, in one line for the log.</summary>
    internal static string GenerationOwners()
    {
	    SortedDictionary<string, string> owners = Generation();
	    // Substring(4) removes the "gen:" prefix that every key from Generation carries.
	    return owners.Count == 0 ? "никто (кроме игры)" : string.Join("; ", owners.Select(kv => kv.Key.Substring(4) + " " + kv.Value));
    }

    /// <summary>
    ///     The methods of the map whose patches count for the map's key.</summary>
    private static readonly string[] MapMethods = { "GenerateWorldMap", "GetPixelColor", "GetMaskColor" };
}
