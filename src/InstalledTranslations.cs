/*
 * Adds English translations for installed plugin assemblies into a caller's dictionary. An
 * embedded tab-separated index, keyed by DLL file name, lists SHA-256 fingerprints of Chinese
 * strings together with either literal English or the fingerprint of an English string in the same
 * assembly. Merge scans each matching DLL's string operands with Mono.Cecil, hashes them to
 * recover the wanted strings, and parses each pair through TranslationCatalog.ReadMappings. A
 * source that receives different English from different entries is dropped, and the survivors only
 * fill keys the caller does not already have.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using Mono.Cecil;
using Mono.Cecil.Cil;

namespace ChineseToEnglishModTranslator
{
	public static class InstalledTranslations
	{
		/// <summary>
		/// Depth-first: yields each type and then all of its nested types recursively, so strings
		/// inside nested classes are scanned too.
		/// </summary>
		static IEnumerable<TypeDefinition> Types(IEnumerable<TypeDefinition> types)
		{
			foreach(var t in types)
			{
				yield return t;
				foreach(var n in Types(t.NestedTypes))
				{
					yield return n;
				}
			}
		}

		static string Fingerprint(string value, SHA256 sha)
		{
			// Lowercase hex of the SHA-256 of the UTF-8 bytes, always 64 characters, which matches
			// the length check in ReadIndex.
			return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
		}

		static string Escape(string value)
		{
			// Backslash is replaced first so the backslashes added by later replacements are not
			// doubled; a newline becomes backslash-n, which keeps a mapping on one line.
			return value.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");
		}

		/// <summary>
		/// Source is a fingerprint; when Mode is "hash", English is also a fingerprint, and
		/// otherwise it is the text itself.
		/// </summary>
		sealed class Entry
		{
			public string Source;
			public string Mode;
			public string English;
		}

		static Dictionary<string, List<Entry>> ReadIndex()
		{
			var index = new Dictionary<string, List<Entry>>(StringComparer.OrdinalIgnoreCase);
			using(var data = typeof(InstalledTranslations).Assembly.GetManifestResourceStream("ChineseToEnglishModTranslator.installed-translations.tsv"))
			{
				if(data == null) throw new InvalidDataException("Installed-mod translation index is missing.");
				using(var reader = new StreamReader(data, Encoding.UTF8, true))
				{
					string line;
					while((line = reader.ReadLine()) != null)
					{
						if(line.Length == 0 || line[0] == '#') continue;
						var parts = line.Split('\t');
						// A row needs four tab fields, a bare file name, a 64-character
						// fingerprint and a known mode; one bad row throws, and the exception
						// leaves Merge uncaught.
						if(parts.Length != 4 || Path.GetFileName(parts[0]) != parts[0] || parts[1].Length != 64 || (parts[2] != "hash" && parts[2] != "literal"))
							throw new InvalidDataException("Invalid installed-mod translation index.");
						List<Entry> entries;
						if(!index.TryGetValue(parts[0], out entries))
						{
							entries = new List<Entry>();
							index.Add(parts[0], entries);
						}
						entries.Add(new Entry { Source = parts[1], Mode = parts[2], English = parts[3] });
					}
				}
			}
			return index;
		}

		public static void Merge(IDictionary<string, string> entries, string pluginsPath, Action<string> warn)
		{
			// With no usable plugins folder, entries is left unchanged.
			if(String.IsNullOrEmpty(pluginsPath) || !Directory.Exists(pluginsPath)) return;
			var index = ReadIndex();
			var merged = new Dictionary<string, string>(StringComparer.Ordinal);
			// Holds sources already seen with conflicting English, so later plugins cannot add
			// them again.
			var ambiguous = new HashSet<string>(StringComparer.Ordinal);
			string[] plugins;
			try
			{
				plugins = Directory.GetFiles(pluginsPath, "*.dll", SearchOption.AllDirectories);
			}
			catch(Exception e)
			{
				// If listing fails, entries is left untouched.
				if(warn != null) warn("Installed translations could not be inspected; bundled entries remain available. " + e.Message);
				return;
			}
			// Sorted ignoring case so plugins are read, and warnings issued, in a stable order.
			foreach(var plugin in plugins.OrderBy(s => s, StringComparer.OrdinalIgnoreCase))
			{
				List<Entry> translations;
				if(!index.TryGetValue(Path.GetFileName(plugin), out translations)) continue;
				try
				{
					var sourceFingerprints = new HashSet<string>(translations.Select(e => e.Source), StringComparer.Ordinal);
					// Both sources and hash-mode English fingerprints must be found among the
					// assembly's strings.
					foreach(var entry in translations) if(entry.Mode == "hash") sourceFingerprints.Add(entry.English);
					var sources = new Dictionary<string, string>(StringComparer.Ordinal);
					using(var sha = SHA256.Create())
					using(var assembly = AssemblyDefinition.ReadAssembly(plugin, new ReaderParameters { ReadSymbols = false }))
					foreach(var type in Types(assembly.MainModule.Types))
					foreach(var method in type.Methods) if(method.HasBody)
					foreach(var instruction in method.Body.Instructions)
					{
						var value = instruction.Operand as string;
						// Empty operands and operands longer than 8192 characters are skipped
						// before hashing.
						if(String.IsNullOrEmpty(value) || value.Length > 8192) continue;
						var fingerprint = Fingerprint(value, sha);
						if(sourceFingerprints.Contains(fingerprint)) sources[fingerprint] = value;
					}
					foreach(var entry in translations)
					{
						string source;
						// Entries whose source string is absent from this DLL are skipped.
						if(!sources.TryGetValue(entry.Source, out source)) continue;
						string english;
						if(entry.Mode == "hash")
						{
							if(!sources.TryGetValue(entry.English, out english)) continue;
							english = Escape(english);
						}
						else english = entry.English;
						// Builds a one-line mapping of escaped source, tab and English, then looks
						// the parsed result up by the raw source; if ReadMappings yields nothing
						// for that source, the entry is not merged.
						var parsed = TranslationCatalog.ReadMappings(new StringReader(Escape(source) + "\t" + english + "\n"), null, warn);
						string parsedEnglish;
						if(parsed.TryGetValue(source, out parsedEnglish) && !ambiguous.Contains(source))
						{
							string existing;
							// Example: one entry maps S to "Iron" and another maps S to "Steel",
							// so S is removed and marked ambiguous, and every later entry for S is
							// ignored; a repeat of the same English just rewrites it.
							if(merged.TryGetValue(source, out existing) && existing != parsedEnglish)
							{
								merged.Remove(source);
								ambiguous.Add(source);
							}
							else merged[source] = parsedEnglish;
						}
					}
				}
				catch(Exception e)
				{
					// A failing plugin only warns, and whatever it or earlier plugins already
					// merged is kept.
					if(warn != null) warn("Could not read local translations from " + Path.GetFileName(plugin) + "; other translations remain available. " + e.Message);
				}
			}
			foreach(var entry in merged)
			{
				string existing;
				// Caller entries win, so installed translations only fill gaps.
				if(!entries.TryGetValue(entry.Key, out existing)) entries[entry.Key] = entry.Value;
			}
		}
	}
}
