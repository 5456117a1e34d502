// Plays BepInEx and the game around the plug-in, as neither can be had here.
// Usage: mono Example.exe GAME_FOLDER < texts, one UI text a line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

static class Program
{
	static int Main(string[] args)
	{
		if(args.Length != 1)
		{
			Console.Error.WriteLine("Usage: mono Example.exe GAME_FOLDER < texts");
			return 2;
		}
		var game = Path.GetFullPath(args[0]);
		var lines = new List<string>();
		string line;
		while((line = Console.In.ReadLine()) != null) if(line.Length > 0) lines.Add(line);

		// The game, in English, with the texts already on screen: each in a Text, and a copy inside an InputField.
		Localization.SwitchLanguage(game, 1033);
		var texts = lines.Select(value => Show(value, null)).ToList();
		var edits = lines.Select(value => Show(value, new GameObject().AddComponent<InputField>().gameObject)).ToList();

		// BepInEx: its paths, then the plug-in loaded from the plugins folder onto a GameObject.
		Paths.GameRootPath = game;
		Paths.PluginPath = Path.Combine(game, "BepInEx", "plugins");
		var plugin = Assembly.LoadFrom(Path.Combine(Paths.PluginPath, "ChineseToEnglishModTranslator.dll")).GetTypes().Single(type => type.IsDefined(typeof(BepInPlugin), false));
		var host = new GameObject();
		host.AddComponent(plugin);

		Print("English", lines, texts, edits);
		Localization.SwitchLanguage(game, 2052);
		Print("Chinese", lines, texts, edits);
		Localization.SwitchLanguage(game, 1033);
		UnityEngine.Object.Destroy(host);
		Print("English, plug-in unloaded", lines, texts, edits);
		return 0;
	}

	static Text Show(string value, GameObject parent)
	{
		var text = new GameObject(parent).AddComponent<Text>();
		text.text = value;
		text.Redraw();
		return text;
	}

	static void Print(string session, List<string> lines, List<Text> texts, List<Text> edits)
	{
		Console.WriteLine("== " + session);
		for(var i = 0; i < lines.Count; i++)
		{
			Console.WriteLine(lines[i]);
			Console.WriteLine("  populate:    " + texts[i].Redraw());
			Console.WriteLine("  direct:      " + texts[i].Redraw(true));
			Console.WriteLine("  width:       " + texts[i].preferredWidth);
			Console.WriteLine("  input field: " + edits[i].Redraw());
			Console.WriteLine("  Translate:   " + Localization.Translate(lines[i]));
		}
	}
}
