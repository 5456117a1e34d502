/*
 * Test scaffolding that stands in for BepInEx and the game around the plug-in. Each test gets its
 * own temporary game folder holding English (1033) and Chinese (2052) Locale files, with Paths
 * pointed at it. Console output goes into Log for assertions. The constructor switches to English
 * before any plug-in loads. Dispose tears everything down so the next test starts from nothing.
 */
using System;
using System.IO;
using BepInEx;
using ChineseToEnglishModTranslator;
using Mono.Cecil;
using Mono.Cecil.Cil;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>Plays BepInEx and the game around the plug-in: a temporary game folder with Locale files,
	/// the console log captured, and every object (the plug-in with its patches among them) destroyed after.</summary>
	public abstract class Host : IDisposable
	{
		/// <summary>
		/// A fresh GUID per instance keeps each test's files apart and lets Dispose delete the
		/// whole tree.
		/// </summary>
		protected readonly string Game = Path.Combine(Path.GetTempPath(), "c2e-" + Guid.NewGuid().ToString("N"));
		protected readonly StringWriter Log = new StringWriter();
		/// <summary>
		/// Saved before the constructor redirects output, so Dispose can restore the real console.
		/// </summary>
		readonly TextWriter console = Console.Out;

		protected Host()
		{
			// Each Locale line is tab-separated, with the key first and the displayed text in the
			// fourth field.
			WriteLocale(1033, "base", "铁矿\t0\t0\tIron Ore", "铁矿描述\t0\t0\tA common ore.", "电磁学\t0\t0\tElectromagnetism", "电磁学结论\t0\t0\tElectromagnetic machines unlocked.");
			WriteLocale(2052, "base", "铁矿\t0\t0\t铁矿石", "铁矿描述\t0\t0\t常见的矿石。", "电磁学\t0\t0\t电磁学", "电磁学结论\t0\t0\t电磁机械已解锁。");
			Paths.GameRootPath = Game;
			Paths.PluginPath = Path.Combine(Game, "BepInEx", "plugins");
			Directory.CreateDirectory(Paths.PluginPath);
			// Loads English before the console is redirected, so Log holds only what the test
			// itself causes.
			Localization.SwitchLanguage(Game, 1033);
			Console.SetOut(Log);
		}

		/// <summary>
		/// Later calls with the same lcid and file overwrite the earlier file, which lets tests
		/// replace the base locale mid-test.
		/// </summary>
		protected void WriteLocale(int lcid, string file, params string[] lines)
		{
			var folder = Path.Combine(Game, "Locale", lcid.ToString());
			Directory.CreateDirectory(folder);
			File.WriteAllLines(Path.Combine(folder, file + ".txt"), lines);
		}

		protected static Plugin Load() { return new GameObject().AddComponent<Plugin>(); }

		/// <summary>A Text on screen, already drawn once.</summary>
		protected static Text Show(string value, GameObject parent = null)
		{
			var text = new GameObject(parent).AddComponent<Text>();
			text.text = value;
			text.Redraw();
			return text;
		}

		/// <summary>Writes a plug-in DLL whose one method loads each literal.</summary>
		protected static void WriteMod(string path, params string[] literals)
		{
			var name = Path.GetFileNameWithoutExtension(path);
			using(var assembly = AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition(name, new Version(1, 0)), name, ModuleKind.Dll))
			{
				var module = assembly.MainModule;
				var type = new TypeDefinition(name, "Texts", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed, module.TypeSystem.Object);
				var method = new MethodDefinition("All", MethodAttributes.Public | MethodAttributes.Static, module.TypeSystem.Void);
				var il = method.Body.GetILProcessor();
				foreach(var literal in literals)
				{
					// Each ldstr is followed by pop so the stack is empty again at ret and the
					// method body stays valid.
					il.Emit(OpCodes.Ldstr, literal);
					il.Emit(OpCodes.Pop);
				}
				il.Emit(OpCodes.Ret);
				type.Methods.Add(method);
				module.Types.Add(type);
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				assembly.Write(path);
			}
		}

		public void Dispose()
		{
			// Destroying every object also destroys the plug-in, which unpatches it before the
			// next test loads its own copy.
			foreach(var value in Resources.FindObjectsOfTypeAll<UnityEngine.Object>()) UnityEngine.Object.Destroy(value);
			Console.SetOut(console);
			Directory.Delete(Game, true);
		}
	}
}
