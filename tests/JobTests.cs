/*
 * Whole-plug-in tests that load the plug-in into the Host scaffolding and check the result through
 * screen text, the captured log and Harmony's patch registry. They cover startup logging, rollback
 * when startup fails, and display and measurement of translated text. They also cover the user
 * override file, strings from installed mod DLLs, the game's own English names, and cleanup after
 * the plug-in object is destroyed.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using ChineseToEnglishModTranslator;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
	public class JobTests : Host
	{
		[Fact]
		public void LoadLogsReadyAndRedrawsChineseAlreadyOnScreen()
		{
			// Drawn before Load, so the test proves the plug-in marks text already on screen for
			// redraw rather than only catching new text.
			var text = Show("设置");
			Assert.Equal("设置", text.Drawn);
			Load();
			var log = Log.ToString();
			// Parsing the counts fails the test with the log attached if either "ready" line is
			// missing.
			Assert.True(int.Parse(Regex.Match(log, @"translations ready: (\d+) phrases").Groups[1].Value) > 0, log);
			Assert.True(int.Parse(Regex.Match(log, @"text ready: (\d+) bindings").Groups[1].Value) > 0, log);
			Assert.DoesNotContain("[Error", log);
			Assert.True(text.IsDirty);
			Assert.Equal("Settings", text.Redraw());
		}

		[Fact]
		public void LoadFailureRemovesEveryPatch()
		{
			// Any WriteLine carrying "ready" throws, so the plug-in fails at the point it reports
			// being ready, after its patches are in place.
			Console.SetOut(new FailingWriter(Log));
			var text = Show("设置");
			Load();
			Assert.Contains("[Error", Log.ToString());
			// A method with no owners left counts as unpatched, so rollback must have removed
			// every patch the plug-in added.
			Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Count > 0);
			Assert.Equal("设置", text.Redraw());
		}

		sealed class FailingWriter : StringWriter
		{
			readonly TextWriter inner;
			public FailingWriter(TextWriter inner) { this.inner = inner; }
			public override void WriteLine(string value)
			{
				if(value.Contains("ready")) throw new IOException("console closed");
				inner.WriteLine(value);
			}
		}

		[Fact]
		public void DisplayDrawsAndMeasuresEnglishExceptWhereChineseStays()
		{
			var text = Show("已启用自动保存");
			var template = Show("获得12个");
			// Text under an InputField is expected to stay Chinese, since it is editable.
			var editable = Show("设置", new GameObject().AddComponent<InputField>().gameObject);
			Load();
			Assert.Equal("Auto-save enabled", text.Redraw());
			Assert.Equal("Auto-save enabled", text.Redraw(true));
			// Width and height come from the English string drawn by Redraw(true), not from the
			// Chinese source.
			Assert.Equal(128f, text.preferredWidth);
			Assert.Equal(32f, text.preferredHeight);
			// The number 12 is carried from the Chinese text into the English template.
			Assert.Equal("Obtained 12", template.Redraw(true));
			Assert.Equal("设置", editable.Redraw());
			// Switching to Chinese marks the text dirty and brings the source back; switching back
			// to English translates it again.
			Localization.SwitchLanguage(Game, 2052);
			Assert.True(text.IsDirty);
			Assert.Equal("已启用自动保存", text.Redraw());
			Localization.SwitchLanguage(Game, 1033);
			Assert.True(text.IsDirty);
			Assert.Equal("Auto-save enabled", text.Redraw());
		}

		[Fact]
		public void UserFileOverridesBundledAndWarnsBadLine()
		{
			var user = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "translations.tsv");
			File.WriteAllText(user, "# corrections\n设置\tPreferences\n设置 no tab\n");
			try { Load(); }
			finally { File.Delete(user); }
			Assert.Contains("Translation line 3: Expected source, a tab, and English text.", Log.ToString());
			// The user file replaces the bundled "Settings".
			Assert.Equal("Preferences", Show("设置").Drawn);
		}

		[Fact]
		public void InstalledModAddsLiteralAndHashEntriesBehindBundled()
		{
			// "Belt speed" follows its Chinese literal and supplies that entry, while "设置" stays
			// with the bundled "Settings" because bundled entries win.
			WriteMod(Path.Combine(Paths.PluginPath, "SampleMod.dll"), "自动建造", "传送带速度", "Belt speed", "设置");
			Load();
			Assert.Equal("Auto build", Show("自动建造").Drawn);
			Assert.Equal("Belt speed", Show("传送带速度").Drawn);
			Assert.Equal("Settings", Show("设置").Drawn);
		}

		[Fact]
		public void VanillaEnglishReplacesNamesAndKeepsKeysEnglish()
		{
			Load();
			Assert.Equal("Iron Ore x5；Settings", Show("铁矿石 x5；设置").Drawn);
			// The English locale now gives Chinese text for 铁矿 and adds a key with no English at
			// all.
			WriteLocale(1033, "base", "铁矿\t0\t0\t铁矿石", "其他描述\t0\t0\t其他");
			Localization.SwitchLanguage(Game, 1033);
			// The English name read at load still wins over the rewritten file.
			Assert.Equal("Iron Ore", Localization.Translate("铁矿"));
			// ID protection needs the verified game assembly, which this is not.
			Assert.Contains("ID protection disabled", Log.ToString());
			Assert.Equal("其他", new ItemProto { ID = 1001, Description = "其他描述" }.description);
		}

		[Fact]
		public void UnloadLeavesTextKeysAndGettersAlone()
		{
			var text = Show("设置");
			var plugin = Load();
			Assert.Equal("Settings", text.Redraw(true));
			// Destroying the plug-in's GameObject is the unload path.
			UnityEngine.Object.Destroy(plugin.gameObject);
			WriteLocale(1033, "base", "铁矿\t0\t0\t铁矿石");
			Localization.SwitchLanguage(Game, 1033);
			// After unload a language switch no longer marks the text dirty, and the redraw and
			// width of 16 come from the Chinese source.
			Assert.False(text.IsDirty);
			Assert.Equal("设置", text.Redraw(true));
			Assert.Equal(16f, text.preferredWidth);
			Assert.Equal("铁矿石", Localization.Translate("铁矿"));
			Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Count > 0);
		}
	}
}
