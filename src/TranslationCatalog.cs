/*
 * Translates Chinese interface strings into English and restores the game's own English for
 * vanilla text. TranslationCatalog merges the bundled TSV, installed-mod translations and an
 * optional user file, in that order. It then answers each string with the first of these that
 * succeeds: an exact match, a placeholder template, or a longest-first substring scan between
 * rich-text tags. VanillaEnglish pairs an embedded index with the game's English and Chinese
 * locale files to answer by (type, id, member), by key or by display string. It also feeds its
 * native names into a TranslationCatalog for inline replacement. Both are built once by Load;
 * afterwards only the catalog's lock-guarded cache changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ChineseToEnglishModTranslator {
  public sealed class TranslationCatalog {
    /// <summary>
    /// When the cache reaches this size it is cleared entirely rather than evicting single entries.
    /// </summary>
    const int MaxCacheEntries = 1024;
    /// <summary>
    /// Translate returns longer strings unchanged without any lookup.
    /// </summary>
    const int MaxTextLength = 32768;
    /// <summary>
    /// Matches composite-format placeholders such as "{0}", "{1,5}" or "{2:N0}". The lookarounds
    /// skip escaped braces: in "{{0}}" the inner "{0}" is preceded by '{' and so does not match.
    /// </summary>
    static readonly Regex FormatToken = new Regex(@"(?<!\{)\{\d+(?:,[^{}:]+)?(?::[^{}]+)?\}(?!\})",
                                                 RegexOptions.CultureInvariant);
    /// <summary>
    /// A tag is '&lt;' followed by an ASCII letter or '/', up to the first '&gt;'. So "&lt;/b&gt;"
    /// and "&lt;color=#fff&gt;" match, but "&lt; 5" does not.
    /// </summary>
    static readonly Regex RichTag = new Regex(@"<[A-Za-z/][^>]*>", RegexOptions.CultureInvariant);
    /// <summary>
    /// Compiled form of a catalog key that contains placeholders. Groups maps each distinct
    /// placeholder text to its regex group name, and Target is the English text carrying the same
    /// placeholders.
    /// </summary>
    sealed class Template {
      public Regex Pattern;
      public string Prefix;
      public string Target;
      public Dictionary<string, string> Groups;
      public int LiteralLength;
      /// <summary>
      /// Returns null when the prefix or the pattern fails. Otherwise it returns Target with each
      /// placeholder swapped for the text captured at that placeholder's place in the source.
      /// Example: key "造成{0}伤害" with target "Deals {0} damage" turns "造成15伤害" into "Deals 15
      /// damage". Every Target token has a Groups entry because Validate requires identical token
      /// sets.
      /// </summary>
      public string Apply(string source) {
        // The ordinal prefix check is a cheap filter that runs before the regex.
        if (source.Length > 8192 || !source.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        Match match;
        // A timed-out match counts as no match, so the caller falls back to other strategies.
        try { match = Pattern.Match(source); }
        catch (RegexMatchTimeoutException) { return null; }
        if (!match.Success) return null;
        return TranslationCatalog.FormatToken.Replace(
                 Target,
                 token => match.Groups[Groups[token.Value]].Value);
      }
    }

    /// <summary>
    /// Whole-string ordinal lookup, consulted before templates and substring matching.
    /// </summary>
    readonly Dictionary<string, string> exact;
    /// <summary>
    /// Holds only the keys free of rich tags, bucketed by first character and sorted longest first.
    /// TranslateChunk scans these buckets.
    /// </summary>
    readonly Dictionary<char, List<KeyValuePair<string, string>>> byFirstChar;
    readonly List<Template> templates = new List<Template>();
    /// <summary>
    /// Caches Translate results for strings not in exact, including results equal to the input.
    /// Shared across threads through cacheLock.
    /// </summary>
    readonly Dictionary<string, string> cache = new Dictionary<string, string>(StringComparer.Ordinal);
    readonly object cacheLock = new object();
    public int Count { get; private set; }
    public int TemplateCount { get { return templates.Count; } }

    /// <summary>
    /// Throws ArgumentException on the first entry that fails Validate. Keys containing tags stay
    /// out of the substring buckets, so a substring replacement never starts inside tag text.
    /// pair.Key[0] is safe because Validate rejects empty sources.
    /// </summary>
    public TranslationCatalog(IDictionary<string, string> entries) {
      exact = new Dictionary<string, string>(StringComparer.Ordinal);
      byFirstChar = new Dictionary<char, List<KeyValuePair<string, string>>>();
      foreach (KeyValuePair<string, string> pair in entries) {
        string error;
        if (!Validate(pair.Key, pair.Value, out error))
          throw new ArgumentException(error);
        exact.Add(pair.Key, pair.Value);
        if (!RichTag.IsMatch(pair.Key)) {
          List<KeyValuePair<string, string>> bucket;
          if (!byFirstChar.TryGetValue(pair.Key[0], out bucket)) {
            bucket = new List<KeyValuePair<string, string>>();
            byFirstChar.Add(pair.Key[0], bucket);
          }
          bucket.Add(pair);
        }
        Template template = MakeTemplate(pair.Key, pair.Value);
        if (template != null) templates.Add(template);
        Count++;
      }
      // Longest key first, ties ordered ordinally, so the first fitting candidate in
      // TranslateChunk is the longest and the order is deterministic.
      foreach (List<KeyValuePair<string, string>> bucket in byFirstChar.Values)
        bucket.Sort(delegate(KeyValuePair<string, string> a, KeyValuePair<string, string> b) {
          int ret = b.Key.Length.CompareTo(a.Key.Length);
          return ret != 0 ? ret : StringComparer.Ordinal.Compare(a.Key, b.Key);
        });
      // Templates with more literal text are tried first. TranslateTemplate still evaluates them
      // all to detect conflicts.
      templates.Sort(delegate(Template a, Template b) {
        return b.LiteralLength.CompareTo(a.LiteralLength);
      });
    }

    /// <summary>
    /// Returns null when a key has no placeholders, more than 8, escaped braces, or two
    /// placeholders back to back such as "{0}{1}", where the boundary between captures would be
    /// ambiguous. Otherwise it builds a pattern anchored with \A and \z from escaped literals and
    /// one named group per distinct placeholder (v0, v1, …). A repeated placeholder becomes a
    /// backreference, so both occurrences must capture the same text.
    /// </summary>
    static Template MakeTemplate(string source, string target) {
      MatchCollection matches = FormatToken.Matches(source);
      if (matches.Count == 0 || matches.Count > 8) return null;
      if (source.Contains("{{") || source.Contains("}}")) return null;
      for (int i = 1; i < matches.Count; i++)
        if (matches[i].Index == matches[i - 1].Index + matches[i - 1].Length) return null;
      Dictionary<string, string> groups = new Dictionary<string, string>(StringComparer.Ordinal);
      StringBuilder pattern = new StringBuilder(@"\A");
      int cursor = 0, literalLength = source.Length;
      foreach (Match match in matches) {
        pattern.Append(Regex.Escape(source.Substring(cursor, match.Index - cursor)));
        string group;
        if (groups.TryGetValue(match.Value, out group)) {
          pattern.Append(@"\k<" + group + ">");
        } else {
          group = "v" + groups.Count;
          groups.Add(match.Value, group);
          // Placeholders with a standard numeric format such as ":N2" or ":P" accept an optional
          // sign, a digit, then up to 127 digit, hex, separator, space, currency or exponent
          // characters. All other placeholders take 1 to 512 characters that exclude tag brackets,
          // line breaks, ASCII and full-width semicolons, and Han. A capture therefore cannot
          // swallow untranslated Chinese or cross a tag.
          bool numberFormat = Regex.IsMatch(match.Value, @":[NnFfPpDdEeGgRrCcXx][0-9]*\}$",
                                            RegexOptions.CultureInvariant);
          string atom = numberFormat
            ? @"[+\-\u2212]?[0-9][0-9a-fA-F.,'\u2019\u00a0\u202f %$\u20ac\u00a3\-+Ee]{0,127}?"
            : @"[^<>\r\n;\uFF1b\u3400-\u4dbf\u4e00-\u9fff]{1,512}?";
          pattern.Append(@"(?<" + group + ">" + atom + ")");
        }
        // Counts only the literal characters: "造成{0}伤害" is 7 characters, minus 3 for "{0}", giving
        // 4.
        literalLength -= match.Length;
        cursor = match.Index + match.Length;
      }
      pattern.Append(Regex.Escape(source.Substring(cursor))).Append(@"\z");
      // The 10 ms timeout bounds backtracking on long inputs. Prefix is the literal text before
      // the first placeholder, which Apply checks before matching.
      return new Template {
        Pattern = new Regex(pattern.ToString(), RegexOptions.CultureInvariant,
                            TimeSpan.FromMilliseconds(10)),
        Prefix = source.Substring(0, matches[0].Index),
        Target = target,
        Groups = groups,
        LiteralLength = literalLength
      };
    }

    /// <summary>
    /// Covers CJK Unified Ideographs and Extension A only. Full-width punctuation such as '；' does
    /// not count as Han.
    /// </summary>
    static bool Han(char c) {
      return (c >= '\u3400' && c <= '\u4DBF') || (c >= '\u4E00' && c <= '\u9FFF');
    }

    public static bool ContainsChinese(string value) {
      if (value == null) return false;
      foreach (char c in value) if (Han(c)) return true;
      return false;
    }

    /// <summary>
    /// Sorting makes the comparison order-insensitive, so "{1} {0}" and "{0} {1}" carry equal token
    /// lists.
    /// </summary>
    static string[] Tokens(string value) {
      return FormatToken.Matches(value).Cast<Match>().Select(m => m.Value)
        .OrderBy(s => s, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Checks run in order and only the first failure is reported. Tags must appear identically and
    /// in the same sequence in source and target, and no tag in the source may contain Chinese or a
    /// placeholder.
    /// </summary>
    static bool Validate(string source, string target, out string error) {
      error = null;
      if (string.IsNullOrEmpty(source) || string.IsNullOrWhiteSpace(target))
        error = "Source and English translation must be nonempty.";
      else if (source.Length > 8192 || target.Length > 8192)
        error = "Translation entry is too long.";
      else if (!ContainsChinese(source))
        error = "Source must contain Chinese text; existing English is left alone.";
      else if (ContainsChinese(target))
        error = "English translation still contains Chinese text.";
      else if (!RichTag.Matches(source).Cast<Match>().Select(m => m.Value).SequenceEqual(
                RichTag.Matches(target).Cast<Match>().Select(m => m.Value)))
        error = "Rich-text tags and their order must be preserved exactly.";
      else if (RichTag.Matches(source).Cast<Match>().Any(
                 m => ContainsChinese(m.Value) || FormatToken.IsMatch(m.Value)))
        error = "Tag attributes cannot be translation keys or variable fields.";
      else if (!Tokens(source).SequenceEqual(Tokens(target)))
        error = "Numbered format placeholders must be preserved.";
      return error == null;
    }

    /// <summary>
    /// Each data line is the source, one tab, then the English; the split is at the first tab, so
    /// any further tabs stay in the target. Later lines overwrite earlier ones and overwrite
    /// entries in initial. Invalid lines go to warn with a 1-based line number and are skipped; if
    /// warn is null they are skipped silently.
    /// </summary>
    public static Dictionary<string, string> ReadMappings(TextReader reader,
                                                         IDictionary<string, string> initial, Action<string> warn) {
      // The copy leaves the caller's initial dictionary unmodified.
      Dictionary<string, string> entries = initial == null
        ? new Dictionary<string, string>(StringComparer.Ordinal)
        : new Dictionary<string, string>(initial, StringComparer.Ordinal);
      string line;
      int lineNumber = 0;
      while ((line = reader.ReadLine()) != null) {
        lineNumber++;
        if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith("#",
            StringComparison.Ordinal)) continue;
        int separator = line.IndexOf('\t');
        string error = null, source = null, target = null;
        // separator is -1 when there is no tab and 0 when the source is empty. A tab as the last
        // character means an empty target.
        if (separator < 1 || separator == line.Length - 1)
          error = "Expected source, a tab, and English text.";
        else {
          source = Unescape(line.Substring(0, separator));
          target = Unescape(line.Substring(separator + 1));
          Validate(source, target, out error);
        }
        if (error != null) {
          if (warn != null) warn("Translation line " + lineNumber + ": " + error);
        } else {
          entries[source] = target;
        }
      }
      return entries;
    }

    /// <summary>
    /// Decodes the escapes \n, \r, \t and \\. Any other backslash, including a trailing one, is
    /// kept literally.
    /// </summary>
    static string Unescape(string value) {
      StringBuilder sb = new StringBuilder(value.Length);
      for (int i = 0; i < value.Length; i++) {
        if (value[i] == '\\' && i + 1 < value.Length) {
          char c = value[i + 1];
          if (c == 'n') { sb.Append('\n'); i++; continue; }
          if (c == 'r') { sb.Append('\r'); i++; continue; }
          if (c == 't') { sb.Append('\t'); i++; continue; }
          if (c == '\\') { sb.Append('\\'); i++; continue; }
        }
        sb.Append(value[i]);
      }
      return sb.ToString();
    }

    public static TranslationCatalog Load(string extraFile, Action<string> warn) {
      return Load(extraFile, null, warn);
    }

    /// <summary>
    /// Bundled lines must all be valid, because the warn callback here throws on the first bad
    /// line. The user file is read last so its lines override earlier ones. If reading it fails,
    /// entries is never reassigned, so a partly read file contributes nothing.
    /// </summary>
    public static TranslationCatalog Load(string extraFile, string pluginsPath, Action<string> warn) {
      Dictionary<string, string> entries;
      using (Stream stream = typeof(TranslationCatalog).Assembly.GetManifestResourceStream(
             "ChineseToEnglishModTranslator.translations.tsv")) {
        if (stream == null)
          throw new InvalidOperationException("Bundled English translations are missing.");
        using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true)) {
          entries = ReadMappings(reader, null, message => {
            throw new InvalidOperationException(message);
          });
        }
      }
      // Merge installed-mod translations before the optional user file,
      // which may make manual corrections.
      InstalledTranslations.Merge(entries, pluginsPath, warn);
      if (!string.IsNullOrEmpty(extraFile) && File.Exists(extraFile)) {
        try {
          using (StreamReader reader = new StreamReader(extraFile, Encoding.UTF8, true)) {
            entries = ReadMappings(reader, entries, warn);
          }
        } catch (Exception e) {
          if (warn != null) warn("Could not read extra translations; using the bundled English text. " + e.Message);
        }
      }
      return new TranslationCatalog(entries);
    }

    /// <summary>
    /// Returns null when no template matches and the common result when all matches agree. When two
    /// templates disagree it returns source unchanged; Translate treats that non-null result as
    /// final, so no substring fallback happens.
    /// </summary>
    string TranslateTemplate(string source) {
      string ret = null;
      foreach (Template template in templates) {
        string translated = template.Apply(source);
        if (translated == null) continue;
        if (ret != null && ret != translated) return source;
        ret = translated;
      }
      return ret;
    }

    /// <summary>
    /// Handles the text between tags. The whole segment is tried as an exact match and as a
    /// template first. Otherwise it is split at CR, LF and the full-width semicolon, each separator
    /// is copied through, and each piece goes to TranslateChunk. Example: "攻击；防御" yields chunks
    /// "攻击" and "防御".
    /// </summary>
    void TranslateSegment(string source, int start, int end, StringBuilder output) {
      string segment = source.Substring(start, end - start), ret;
      if (exact.TryGetValue(segment, out ret)) { output.Append(ret); return; }
      ret = TranslateTemplate(segment);
      if (ret != null) { output.Append(ret); return; }
      int chunkStart = start;
      for (int i = start; i < end; i++) {
        if (source[i] == '\r' || source[i] == '\n' || source[i] == '；') {
          TranslateChunk(source, chunkStart, i, output);
          output.Append(source[i]);
          chunkStart = i + 1;
        }
      }
      TranslateChunk(source, chunkStart, end, output);
    }

    /// <summary>
    /// After exact and template attempts, scans left to right. At each position it takes the
    /// longest key that fits inside the chunk; on a match it appends the English and skips the key,
    /// otherwise it copies one character.
    /// </summary>
    void TranslateChunk(string source, int start, int end, StringBuilder output) {
      string whole = source.Substring(start, end - start), ret;
      if (exact.TryGetValue(whole, out ret)) { output.Append(ret); return; }
      ret = TranslateTemplate(whole);
      if (ret != null) { output.Append(ret); return; }
      int i = start;
      while (i < end) {
        KeyValuePair<string, string>? match = null;
        List<KeyValuePair<string, string>> candidates;
        if (byFirstChar.TryGetValue(source[i], out candidates)) {
          foreach (KeyValuePair<string, string> candidate in candidates) {
            int stop = i + candidate.Key.Length;
            // Edge rule: a key whose first or last character is Han must not touch a Han character
            // outside it. So "铁矿石" matches in "铁矿石 x5", but a key "铁" is rejected there because
            // '矿' follows it.
            if (stop <= end &&
                String.CompareOrdinal(source, i, candidate.Key, 0,
                                      candidate.Key.Length) == 0 &&
                // Do not match a key that starts or ends inside a longer
                // run of Chinese characters.
                (i <= start || !Han(candidate.Key[0]) || !Han(source[i - 1])) &&
                (stop >= end || !Han(candidate.Key[candidate.Key.Length - 1]) ||
                 !Han(source[stop]))) {
              match = candidate;
              break;
            }
          }
        }
        if (match != null) {
          output.Append(match.Value.Value);
          i += match.Value.Key.Length;
        } else {
          output.Append(source[i++]);
        }
      }
    }

    /// <summary>
    /// Input that is empty, longer than MaxTextLength or free of Han is returned unchanged. The
    /// exact lookup needs no lock because exact is never modified after construction.
    /// </summary>
    public string Translate(string source) {
      if (string.IsNullOrEmpty(source) || source.Length > MaxTextLength || !ContainsChinese(source))
        return source;
      string ret;
      if (exact.TryGetValue(source, out ret)) return ret;
      lock (cacheLock) { if (cache.TryGetValue(source, out ret)) return ret; }
      ret = TranslateTemplate(source);
      if (ret == null) {
        StringBuilder sb = new StringBuilder(source.Length + 32);
        int cursor = 0;
        while (cursor < source.Length) {
          // Never descend into a rich tag.
          int tagStart = -1, tagEnd = -1;
          // Mirrors RichTag: '<' followed by '/' or an ASCII letter, ending at the next '>'. A '<'
          // with no later '>' is passed over and stays ordinary segment text.
          for (int i = cursor; i < source.Length - 1; i++) {
            if (source[i] != '<' || (source[i + 1] != '/' &&
                (source[i + 1] < 'A' || source[i + 1] > 'Z') &&
                (source[i + 1] < 'a' || source[i + 1] > 'z'))) continue;
            int close = source.IndexOf('>', i + 1);
            if (close < 0) continue;
            tagStart = i; tagEnd = close; break;
          }
          TranslateSegment(source, cursor, tagStart < 0 ? source.Length : tagStart, sb);
          if (tagStart < 0) break;
          // Tags are copied verbatim and never translated.
          sb.Append(source, tagStart, tagEnd - tagStart + 1);
          cursor = tagEnd + 1;
        }
        ret = sb.ToString();
        // When nothing changed, the caller's own string instance is returned instead of the equal
        // copy built here.
        if (ret == source) ret = source;
      }
      lock (cacheLock) {
        // Results are cached only after templates or tag-aware translation have run.
        if (cache.Count >= MaxCacheEntries) cache.Clear();
        cache[source] = ret;
      }
      return ret;
    }
  }

  /// <summary>
  /// Restores the game's own English text for vanilla entries. ID-based protection is enabled only
  /// when the game assembly's hash matches the one the embedded index was built for.
  /// </summary>
  public sealed class VanillaEnglish {
    /// <summary>
    /// Hex SHA-256 compared case-insensitively against the game assembly.
    /// </summary>
    const string ExpectedGameHash = "ef314425dade51f529f184f07be136cd3c2660a6a81515603c7226fbe7ab1d8c";
    sealed class NativeText {
      public string Name, Description, Conclusion;
    }
    /// <summary>
    /// Maps type, then id, to that row's English; read by Protect.
    /// </summary>
    readonly Dictionary<string, Dictionary<int, NativeText>> byType =
      new Dictionary<string, Dictionary<int, NativeText>>(StringComparer.Ordinal);
    /// <summary>
    /// Maps each vanilla source key to English; ProtectKey reads it even when the hash check fails.
    /// The last row with a given key wins.
    /// </summary>
    readonly Dictionary<string, string> byKey = new Dictionary<string, string>(StringComparer.Ordinal);
    // Ambiguous display strings are withheld rather than applied with the
    // wrong English text.
    readonly Dictionary<string, string> display =
      new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Once a display string has mapped to two different English texts, it stays excluded even if
    /// later rows repeat either value.
    /// </summary>
    readonly HashSet<string> ambiguousDisplay = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Holds "type|member" pairs that received a binding.
    /// </summary>
    readonly HashSet<string> members = new HashSet<string>(StringComparer.Ordinal);
    // Only native names contribute here.
    readonly Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.Ordinal);
    readonly HashSet<string> ambiguousNames = new HashSet<string>(StringComparer.Ordinal);
    int bindingCount;
    /// <summary>
    /// Built from names at the end of Load and used by ProtectDisplay for replacements inside
    /// longer strings.
    /// </summary>
    TranslationCatalog inlineNames;

    public bool CanProtectIds { get; private set; }
    public int BindingCount { get { return bindingCount; } }
    public int KeyCount { get { return byKey.Count; } }
    /// <summary>
    /// Returns a copy, so callers cannot modify the set.
    /// </summary>
    public IEnumerable<string> Members { get { return members.ToArray(); } }

    /// <summary>
    /// Like TranslationCatalog's unescape, but it also decodes \v and \f. For an unknown escape it
    /// keeps the backslash, and the next character is handled on the following pass.
    /// </summary>
    static string Unescape(string value) {
      StringBuilder sb = new StringBuilder(value.Length);
      for (int i = 0; i < value.Length; i++) {
        if (value[i] == '\\' && i + 1 < value.Length) {
          char next = value[i + 1];
          char replacement;
          switch (next) {
            case 'n': replacement = '\n'; break;
            case 'r': replacement = '\r'; break;
            case 't': replacement = '\t'; break;
            case 'v': replacement = '\v'; break;
            case 'f': replacement = '\f'; break;
            case '\\': replacement = '\\'; break;
            default: sb.Append(value[i]); continue;
          }
          sb.Append(replacement);
          i++;
        } else {
          sb.Append(value[i]);
        }
      }
      return sb.ToString();
    }
    /// <summary>
    /// Reads the listed files in fixed order and skips any that are missing. Each line needs at
    /// least four tab-separated fields; with the split limit of four, extra tabs stay in the text
    /// field. Column 0 is the key and column 3 the text, and the first occurrence of a key across
    /// all files wins. I/O exceptions propagate to Load.
    /// </summary>
    static Dictionary<string, string> ReadLanguage(string directory) {
      Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.Ordinal);
      if (!Directory.Exists(directory)) return map;
      string[] names = { "base", "combat", "creation", "prototype", "keys", "dictionary" };
      foreach (string name in names) {
        string file = Path.Combine(directory, name + ".txt");
        if (!File.Exists(file)) continue;
        using (StreamReader sr = new StreamReader(file, Encoding.UTF8, true)) {
          string line;
          while ((line = sr.ReadLine()) != null) {
            string[] parts = line.Split(new char[] {'\t'}, 4);
            if (parts.Length != 4 || parts[0].Length == 0) continue;
            string source = Unescape(parts[0]);
            if (!map.ContainsKey(source)) map.Add(source, Unescape(parts[3]));
          }
        }
      }
      return map;
    }

    /// <summary>
    /// A repeated identical value is kept. A conflicting value removes the entry and blacklists it;
    /// for example "铁" mapped to "Iron" and then to "Iron Ore" ends up with no mapping.
    /// </summary>
    void AddDisplay(string source, string english) {
      if (string.IsNullOrEmpty(source) || !TranslationCatalog.ContainsChinese(source) ||
          ambiguousDisplay.Contains(source)) return;
      string existing;
      if (display.TryGetValue(source, out existing) && existing != english) {
        display.Remove(source);
        ambiguousDisplay.Add(source);
      } else {
        display[source] = english;
      }
    }

    /// <summary>
    /// Applies the same conflict rule as AddDisplay. It also drops any pair containing tag or
    /// placeholder braces on either side, so these names never produce tags or placeholders in the
    /// inline catalog.
    /// </summary>
    void AddInlineName(string source, string english) {
      if (string.IsNullOrEmpty(source) || !TranslationCatalog.ContainsChinese(source) ||
          ambiguousNames.Contains(source)) return;
      if (source.IndexOfAny(new char[] { '<', '>', '{', '}' }) >= 0 ||
          english.IndexOfAny(new char[] { '<', '>', '{', '}' }) >= 0) return;
      string existing;
      if (names.TryGetValue(source, out existing) && existing != english) {
        names.Remove(source);
        ambiguousNames.Add(source);
      } else {
        names[source] = english;
      }
    }

    /// <summary>
    /// Hashing failures warn and leave CanProtectIds false, and locale read failures warn and leave
    /// an empty map. A missing embedded index, a malformed row, a duplicate member or an unknown
    /// member throws. Rows are skipped when the English locale lacks the key, has empty text for
    /// it, or its text contains Han.
    /// </summary>
    public static VanillaEnglish Load(string gameRoot, Action<string> warn) {
      VanillaEnglish result = new VanillaEnglish();
      try {
        // Uses the loaded assembly that defines Proto when its file exists, otherwise the managed
        // folder under gameRoot.
        string assembly = typeof(Proto).Assembly.Location;
        if (string.IsNullOrEmpty(assembly) || !File.Exists(assembly))
          assembly = Path.Combine(gameRoot, "DSPGAME_Data", "Managed", "Assembly-CSharp.dll");
        using (Stream input = File.OpenRead(assembly))
        using (SHA256 sha = SHA256.Create()) {
          // BitConverter produces "AB-CD-…"; removing the dashes gives plain hex for comparison.
          result.CanProtectIds = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "")
            .Equals(ExpectedGameHash, StringComparison.OrdinalIgnoreCase);
        }
      } catch (Exception e) {
        if (warn != null) warn("Could not verify vanilla ID index: " + e.Message);
      }
      if (!result.CanProtectIds && warn != null)
        warn("The game assembly differs from the verified vanilla ID index. Key-based English protection remains available; rebuild the ID index for this game update.");
      Dictionary<string, string> en = new Dictionary<string, string>(StringComparer.Ordinal);
      Dictionary<string, string> zh = new Dictionary<string, string>(StringComparer.Ordinal);
      try {
        en = ReadLanguage(Path.Combine(gameRoot, "Locale", "1033"));
      } catch (Exception e) {
        if (warn != null) warn("Could not read the game's English files; unavailable entries will be left unchanged. " + e.Message);
      }
      try {
        zh = ReadLanguage(Path.Combine(gameRoot, "Locale", "2052"));
      } catch (Exception e) {
        if (warn != null) warn("Chinese display aliases are unavailable; ID and key protection remain active. " + e.Message);
      }
      using (Stream stream = typeof(VanillaEnglish).Assembly.GetManifestResourceStream(
            "ChineseToEnglishModTranslator.vanilla.tsv")) {
        if (stream == null) throw new InvalidOperationException("Verified vanilla text index is missing.");
        using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true)) {
          string line;
          while ((line = reader.ReadLine()) != null) {
            if (line.Length == 0 || line[0] == '#') continue;
            // An index row is: type, numeric id, member name, escaped source key.
            string[] parts = line.Split('\t');
            int id;
            if (parts.Length != 4 || !int.TryParse(parts[1], out id))
              throw new InvalidDataException("Invalid vanilla text index.");
            string type = parts[0], member = parts[2], source = Unescape(parts[3]), replacement;
            if (!en.TryGetValue(source, out replacement) || string.IsNullOrEmpty(replacement) ||
                TranslationCatalog.ContainsChinese(replacement)) continue;
            if (!result.CanProtectIds && !en.ContainsKey(source)) continue;
            Dictionary<int, NativeText> rows;
            if (!result.byType.TryGetValue(type, out rows)) {
              rows = new Dictionary<int, NativeText>();
              result.byType.Add(type, rows);
            }
            NativeText text;
            if (!rows.TryGetValue(id, out text)) { text = new NativeText(); rows.Add(id, text); }
            if (member == "name") {
              if (text.Name != null) throw new InvalidDataException("Duplicate vanilla name.");
              text.Name = replacement;
            } else if (member == "description") {
              if (text.Description != null) throw new InvalidDataException("Duplicate vanilla description.");
              text.Description = replacement;
            } else if (member == "conclusion") {
              if (text.Conclusion != null) throw new InvalidDataException("Duplicate vanilla conclusion.");
              text.Conclusion = replacement;
            } else {
              throw new InvalidDataException("Unknown vanilla text member.");
            }
            result.bindingCount++;
            result.byKey[source] = replacement;
            result.members.Add(type + "|" + member);
            result.AddDisplay(source, replacement);
            string localized;
            // When the Chinese locale has the key, its text becomes a second display alias for the
            // same English. Otherwise localized stays null, which the name branch checks.
            if (zh.TryGetValue(source, out localized)) result.AddDisplay(localized, replacement);
            if (member == "name") {
              result.AddInlineName(source, replacement);
              if (localized != null) result.AddInlineName(localized, replacement);
            }
          }
        }
      }
      if (result.bindingCount == 0 && warn != null)
        warn("No original English entries were available in the game locale files; vanilla text will be left unchanged.");
      // Built after every row, so conflicting names are already removed. The constructor throws if
      // any remaining name fails TranslationCatalog validation.
      result.inlineNames = new TranslationCatalog(result.names);
      return result;
    }

    /// <summary>
    /// Applies only when english is set and the hash matched. Unknown ids, unknown members and
    /// members without English fall back to original.
    /// </summary>
    public string Protect(string type, int id, string member, string original,
                          bool english) {
      if (!english || !CanProtectIds) return original;
      Dictionary<int, NativeText> rows;
      NativeText text;
      if (!byType.TryGetValue(type, out rows) || !rows.TryGetValue(id, out text)) return original;
      string replacement = member == "name" ? text.Name : member == "description" ? text.Description :
                           member == "conclusion" ? text.Conclusion : null;
      return replacement ?? original;
    }

    /// <summary>
    /// Does not depend on CanProtectIds; any key found in the index is replaced.
    /// </summary>
    public string ProtectKey(string key, string original, bool english) {
      if (!english || key == null) return original;
      string replacement;
      return byKey.TryGetValue(key, out replacement) ? replacement : original;
    }

    /// <summary>
    /// Tries a whole-string display match first. Otherwise it falls back to inline name replacement
    /// through TranslationCatalog.Translate, which returns text without Han unchanged. There is no
    /// english flag here.
    /// </summary>
    public string ProtectDisplay(string source) {
      if (source == null) return null;
      string replacement;
      if (display.TryGetValue(source, out replacement)) return replacement;
      return inlineNames == null ? source : inlineNames.Translate(source);
    }
  }
}
