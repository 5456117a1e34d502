/*
 * Unit tests for the translation rules, exercised below the plug-in's startup. They cover parsing
 * and validation of mapping lines, template matching with placeholders, and phrase matching inside
 * tags and mixed text. They also cover merging strings from installed DLLs, protection of the
 * game's English names, and the guard in the display patch transpiler. Most tests build a small
 * TranslationCatalog from literal pairs and compare Translate output to the exact expected string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using ChineseToEnglishModTranslator;
using HarmonyLib;
using Xunit;

namespace Tests
{
	public class RuleTests : Host
	{
		/// <summary>
		/// Takes alternating source and English arguments; an odd count runs past the array, and a
		/// repeated source makes Dictionary.Add throw.
		/// </summary>
		static TranslationCatalog Catalog(params string[] pairs)
		{
			var entries = new Dictionary<string, string>();
			for(var i = 0; i < pairs.Length; i += 2) entries.Add(pairs[i], pairs[i + 1]);
			return new TranslationCatalog(entries);
		}

		[Fact]
		public void ReadMappingsWarnsEachKindOfBadLine()
		{
			var warnings = new List<string>();
			var lines = new[]
			{
				"设置\\n取消\tSettings\\nCancel",
				"设置", "设置\t", "\tSettings", "设置\t  ",
				new string('设', 8193) + "\tSettings",
				"Settings\tOptions",
				"设置\t设置 x",
				"<b>设置</b>\tSettings",
				"<size={0}>设置</size>\t<size={0}>Settings</size>",
				"获得{0}个\tObtained",
			};
			var entries = TranslationCatalog.ReadMappings(new StringReader(string.Join("\n", lines)), null, warnings.Add);
			Assert.Equal("Settings\nCancel", Assert.Single(entries).Value);
			// Warnings are numbered from 1 in file order, one per bad line, and each line shows a
			// different rejection reason.
			Assert.Equal(new[]
			{
				"Translation line 2: Expected source, a tab, and English text.",
				"Translation line 3: Expected source, a tab, and English text.",
				"Translation line 4: Expected source, a tab, and English text.",
				"Translation line 5: Source and English translation must be nonempty.",
				"Translation line 6: Translation entry is too long.",
				"Translation line 7: Source must contain Chinese text; existing English is left alone.",
				"Translation line 8: English translation still contains Chinese text.",
				"Translation line 9: Rich-text tags and their order must be preserved exactly.",
				"Translation line 10: Tag attributes cannot be translation keys or variable fields.",
				"Translation line 11: Numbered format placeholders must be preserved.",
			}, warnings);
		}

		[Fact]
		public void TemplatesCaptureValuesAndStopWhenTheyDisagree()
		{
			var catalog = Catalog("速度{0:N1}倍", "Speed x{0:N1}", "{0}对{0}", "{0} vs {0}", "等级{0}/{1}", "Level {0} of {1}", "等级{0}", "Rank {0}");
			Assert.Equal("Speed x1,234.5", catalog.Translate("速度1,234.5倍"));
			// "abc" does not fit the N1 numeric field, so the text is left as it is.
			Assert.Equal("速度abc倍", catalog.Translate("速度abc倍"));
			Assert.Equal("A vs A", catalog.Translate("A对A"));
			// {0} appears twice, so both captures must be equal; A and B differ and nothing is
			// translated.
			Assert.Equal("A对B", catalog.Translate("A对B"));
			// Both the two-field and the one-field level templates could apply here, and the
			// expected result is the unchanged source.
			Assert.Equal("等级3/5", catalog.Translate("等级3/5"));
		}

		[Fact]
		public void PhrasesKeepTagsSplitLinesAndTakeWholeChineseRuns()
		{
			var catalog = Catalog("设置", "Settings", "设置项", "Setting items", "保存", "Save", "取消", "Cancel");
			// The link attribute keeps its Chinese value while the visible text is translated.
			Assert.Equal("<link=设置>Settings</link>", catalog.Translate("<link=设置>设置</link>"));
			Assert.Equal("Settings\nSave；Cancel", catalog.Translate("设置\n保存；取消"));
			Assert.Equal("Setting items: 1", catalog.Translate("设置项: 1"));
			// The whole Chinese run "打开设置" has no entry, so the known "设置" inside it is not
			// translated alone.
			Assert.Equal("打开设置", catalog.Translate("打开设置"));
			// A space splits the run, so "设置" becomes its own run and is translated.
			Assert.Equal("打开 Settings", catalog.Translate("打开 设置"));
		}

		[Fact]
		public void InstalledTranslationsDropConflictsAndGoPastUnreadableDlls()
		{
			Directory.CreateDirectory(Path.Combine(Paths.PluginPath, "a"));
			// An unreadable file under the same DLL name must produce one warning and not stop the
			// scan.
			File.WriteAllText(Path.Combine(Paths.PluginPath, "a", "SampleMod.dll"), "not an assembly");
			WriteMod(Path.Combine(Paths.PluginPath, "b", "SampleMod.dll"), "自动建造", "传送带速度", "Belt speed");
			WriteMod(Path.Combine(Paths.PluginPath, "OtherMod.dll"), "自动建造");
			var warnings = new List<string>();
			var entries = new Dictionary<string, string>();
			InstalledTranslations.Merge(entries, Paths.PluginPath, warnings.Add);
			Assert.Equal("Belt speed", Assert.Single(entries, e => e.Key == "传送带速度").Value);
			// "自动建造" also appears in OtherMod.dll and ends up with no entry at all.
			Assert.DoesNotContain("自动建造", entries.Keys);
			Assert.StartsWith("Could not read local translations from SampleMod.dll", Assert.Single(warnings));
		}

		[Fact]
		public void VanillaEnglishWithholdsAmbiguousNamesAndTakesTheFirstFile()
		{
			// An English name in a later file ("Ore") must not replace the one from base.
			WriteLocale(1033, "prototype", "铁矿\t0\t0\tOre");
			WriteLocale(2052, "base", "铁矿\t0\t0\t同名", "电磁学\t0\t0\t同名");
			var vanilla = VanillaEnglish.Load(Game, null);
			// Two keys share the same Chinese name, so that name is returned unchanged rather than
			// guessing an English one.
			Assert.Equal("同名", vanilla.ProtectDisplay("同名"));
			Assert.Equal("Iron Ore", vanilla.ProtectDisplay("铁矿"));
			// The flag decides whether the key's English name replaces the given text or the given
			// text is kept.
			Assert.Equal("Iron Ore", vanilla.ProtectKey("铁矿", "铁矿石", true));
			Assert.Equal("铁矿石", vanilla.ProtectKey("铁矿", "铁矿石", false));
		}

		[Fact]
		public void TranslateReadsThrowsWithoutTextRead()
		{
			var method = typeof(RuleTests).GetMethod("TranslateReadsThrowsWithoutTextRead");
			// A lone ret reads no text, so the transpiler has nothing to rewrite and throws; the
			// test method only fills the original-method argument.
			Assert.Throws<InvalidOperationException>(() => DisplayPatches.TranslateReads(new[] { new CodeInstruction(OpCodes.Ret) }, method));
		}
	}
}
