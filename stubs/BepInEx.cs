// Stand-in for the BepInEx mod loader's plug-in API, which is not served: the loader itself is not
// rebuilt. The host (example/ or a test) sets Paths and adds the plug-in to a GameObject as BepInEx does.
using System;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class BepInPlugin : Attribute
	{
		public BepInPlugin(string GUID, string Name, string Version) { this.Name = Name; }
		public string Name { get; private set; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class BepInProcess : Attribute
	{
		public BepInProcess(string ProcessName) { }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class BepInIncompatibility : Attribute
	{
		public BepInIncompatibility(string IncompatibilityGUID) { }
	}

	public static class Paths
	{
		public static string GameRootPath { get; set; }
		public static string PluginPath { get; set; }
	}

	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		protected BaseUnityPlugin()
		{
			var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
			Logger = new ManualLogSource(info != null ? info.Name : GetType().Name);
		}

		protected ManualLogSource Logger { get; private set; }
	}
}

namespace BepInEx.Logging
{
	/// <summary>Prints each entry to the console as "[Level:Source] message".</summary>
	public sealed class ManualLogSource
	{
		readonly string source;

		public ManualLogSource(string source) { this.source = source; }

		public void LogInfo(object data) { Log("Info", data); }
		public void LogWarning(object data) { Log("Warning", data); }
		public void LogError(object data) { Log("Error", data); }

		void Log(string level, object data) { Console.WriteLine("[" + level + ":" + source + "] " + data); }
	}
}

namespace HarmonyLib
{
	/// <summary>Stand-in for HarmonyX's Harmony.UnpatchSelf(), which the served Lib.Harmony lacks.</summary>
	public static class HarmonyXExtensions
	{
		public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
	}
}
