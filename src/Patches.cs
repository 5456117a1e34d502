/*
 * Loads a translation catalog and the original English game text at startup, then uses Harmony to
 * rewrite the UI Text mesh-building and sizing methods so that every read of their text passes
 * through TranslationRuntime.ForText; localization and other vanilla methods get postfixes.
 * TranslationRuntime holds the static state that the patched code reads, and Enabled gates it,
 * being set only after all patching succeeds and cleared on failure or destroy. Awake runs in a
 * set order: load the data, validate the targets, patch, enable, subscribe to language changes,
 * then refresh the visible text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ChineseToEnglishModTranslator
{
	[BepInPlugin(Guid, "Chinese to English Mod Translator", "1.0.0")]
	[BepInProcess("DSPGAME.exe")]
	[BepInIncompatibility("local.dsp.modenglish")]
	public sealed class Plugin : BaseUnityPlugin
	{
		public const string Guid = "com.quavavex.chinesetoenglishmodtranslator";
		Harmony harmony;
		bool ready;

		void Awake()
		{
			try
			{
				var path = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "translations.tsv");
				TranslationRuntime.Catalog = TranslationCatalog.Load(path, Paths.PluginPath, message => Logger.LogWarning(message));
				TranslationRuntime.Vanilla = VanillaEnglish.Load(Paths.GameRootPath, message => Logger.LogWarning(message));
				// Validation runs before the Harmony instance exists, so a changed Text class
				// throws before the game is altered.
				DisplayPatches.ValidateTargets();
				harmony = new Harmony(Guid);
				foreach(var target in DisplayPatches.Targets())
					harmony.Patch(target, transpiler: new HarmonyMethod(typeof(DisplayPatches).GetMethod("TranslateReads")) { priority = Priority.Last });
				foreach(var target in VanillaPatches.Targets(TranslationRuntime.Vanilla))
					harmony.Patch(target, postfix: new HarmonyMethod(typeof(VanillaPatches).GetMethod(target.DeclaringType == typeof(Localization) ? "TranslatePostfix" : "ProtoPostfix")) { priority = Priority.Last });
				TranslationRuntime.Enabled = true;
				Localization.OnLanguageChange += RefreshVisibleText;
				// Records the subscription so OnDestroy only unsubscribes what was subscribed.
				ready = true;
				Logger.LogInfo("English display translations ready: " + TranslationRuntime.Catalog.Count + " phrases; both DSP text rendering paths and text sizing covered.");
				Logger.LogInfo("Original English vanilla text ready: " + TranslationRuntime.Vanilla.BindingCount + " bindings; ID protection " + (TranslationRuntime.Vanilla.CanProtectIds ? "active" : "disabled") + "; " + TranslationRuntime.Vanilla.KeyCount + " original language keys.");
				RefreshVisibleText();
			}
			catch(Exception e)
			{
				TranslationRuntime.Enabled = false;
				// Removes whatever patches were applied before the failure.
				if(harmony != null) harmony.UnpatchSelf();
				Logger.LogError("English display translation was not enabled: " + e);
			}
		}

		void RefreshVisibleText()
		{
			// Marks Text that contains Chinese as dirty, so its mesh and layout are rebuilt
			// through the patched methods.
			foreach(var text in Resources.FindObjectsOfTypeAll<Text>())
			{
				if(text == null || !TranslationCatalog.ContainsChinese(text.text)) continue;
				text.SetVerticesDirty();
				text.SetLayoutDirty();
			}
		}

		void OnDestroy()
		{
			TranslationRuntime.Enabled = false;
			if(ready) Localization.OnLanguageChange -= RefreshVisibleText;
			if(harmony != null) harmony.UnpatchSelf();
		}
	}

	public static class TranslationRuntime
	{
		/// <summary>
		/// The master switch that every patched call reads; volatile so a write is seen promptly by
		/// other threads.
		/// </summary>
		public static volatile bool Enabled;
		public static TranslationCatalog Catalog;
		public static VanillaEnglish Vanilla;

		public static string Render(string source, bool english, bool editable)
		{
			if(!Enabled || !english || editable || Catalog == null) return source;
			// Vanilla text is protected first so the catalog translates the protected form.
			var protectedSource = Vanilla == null ? source : Vanilla.ProtectDisplay(source);
			return Catalog.Translate(protectedSource);
		}

		public static string ForText(string source, Text owner)
		{
			// ReferenceEquals skips Unity's overloaded null check, and text without Chinese
			// returns before Localization is touched.
			if(ReferenceEquals(owner, null) || !Enabled || Catalog == null || !TranslationCatalog.ContainsChinese(source)) return source;
			try
			{
				if(!Localization.isENUS) return source;
				var translated = Render(source, true, false);
				if(ReferenceEquals(translated, source) || translated == source) return source;
				// Unity's null check catches destroyed objects, and text under an InputField keeps
				// its original value so the value being edited is never replaced.
				if(owner == null || owner.GetComponentInParent<InputField>() != null) return source;
				return translated;
			}
			catch { return source; }
		}
	}

	public static class DisplayPatches
	{
		/// <summary>
		/// Patches both mesh builders and both preferred sizes, so layout is measured on the same
		/// translated text that is drawn.
		/// </summary>
		static readonly string[] Names = new[] { "OnDirectPopulateMesh", "OnPopulateMesh", "get_preferredWidth", "get_preferredHeight" };
		static readonly FieldInfo TextField = AccessTools.Field(typeof(Text), "m_Text");
		static readonly MethodInfo TextGetter = AccessTools.PropertyGetter(typeof(Text), "text");
		static readonly MethodInfo Translator = typeof(TranslationRuntime).GetMethod("ForText");

		public static IEnumerable<MethodBase> Targets()
		{
			foreach(var name in Names)
			{
				var method = AccessTools.DeclaredMethod(typeof(Text), name);
				// A missing method or one without a body throws, which aborts Awake before
				// anything is patched.
				if(method == null || method.GetMethodBody() == null) throw new MissingMethodException(typeof(Text).FullName, name);
				yield return method;
			}
		}

		static bool IsTextRead(CodeInstruction instruction)
		{
			return instruction.LoadsField(TextField) || instruction.Calls(TextGetter);
		}

		public static void ValidateTargets()
		{
			if(TextField == null || TextGetter == null || Translator == null) throw new MissingMemberException("DSP UI text accessors changed.");
			foreach(var target in Targets())
			{
				// Each target needs at least one text read, or TranslateReads would throw partway
				// through patching.
				if(!PatchProcessor.GetOriginalInstructions(target).Any(IsTextRead)) throw new InvalidOperationException("No display text reads in " + target.Name);
			}
		}

		/// <summary>
		/// Each ldfld m_Text or call to the text getter becomes that read, then ldarg.0, then a
		/// call to ForText, which swaps the string on the stack for its translation; arg 0 is the
		/// Text because the targets are Text instance methods.
		/// </summary>
		public static IEnumerable<CodeInstruction> TranslateReads(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
		{
			var output = new List<CodeInstruction>();
			var matches = 0;
			foreach(var instruction in instructions)
			{
				output.Add(instruction);
				if(!IsTextRead(instruction)) continue;
				output.Add(new CodeInstruction(OpCodes.Ldarg_0));
				output.Add(new CodeInstruction(OpCodes.Call, Translator));
				matches++;
			}
			if(matches == 0) throw new InvalidOperationException("No display text reads in " + __originalMethod.Name);
			return output;
		}
	}
}
