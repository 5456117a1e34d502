// Stand-in for the game's own Localization and Proto types, which are not served: the game is not
// rebuilt. Strings of the current language are read from Locale/<lcid>/*.txt under the game folder,
// key in column 0 and text in column 3; protos show their text through Localization.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

public static class Localization
{
	static Dictionary<string, string> strings = new Dictionary<string, string>(StringComparer.Ordinal);

	public static bool isENUS { get; private set; }
	public static event Action OnLanguageChange;

	/// <summary>Loads a language (1033 English, 2052 Chinese) and tells the UI to redraw.</summary>
	public static void SwitchLanguage(string gameFolder, int lcid)
	{
		var loaded = new Dictionary<string, string>(StringComparer.Ordinal);
		foreach(var file in Directory.GetFiles(Path.Combine(gameFolder, "Locale", lcid.ToString()), "*.txt").OrderBy(f => f, StringComparer.Ordinal))
		foreach(var line in File.ReadAllLines(file))
		{
			var parts = line.Split(new[] { '\t' }, 4);
			if(parts.Length == 4 && !loaded.ContainsKey(parts[0])) loaded.Add(parts[0], parts[3]);
		}
		strings = loaded;
		isENUS = lcid == 1033;
		if(OnLanguageChange != null) OnLanguageChange();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public static string Translate(string key)
	{
		string text;
		return key != null && strings.TryGetValue(key, out text) ? text : key;
	}
}

public class Proto
{
	public int ID;
	public string Name;

	public string name
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		get { return Localization.Translate(Name); }
	}
}

public class ItemProto : Proto
{
	public string Description;

	public string description
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		get { return Localization.Translate(Description); }
	}
}

public class TechProto : Proto
{
	public string Conclusion;

	public string conclusion
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		get { return Localization.Translate(Conclusion); }
	}
}
