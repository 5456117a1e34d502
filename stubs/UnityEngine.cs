// Stand-in for Unity's UnityEngine and UnityEngine.UI, which are not served: the engine and its
// renderer are not rebuilt. Objects live until destroyed and then compare equal to null; a
// MonoBehaviour gets Awake when added and OnDestroy when destroyed; "drawing" a Text records the
// string its mesh would show, and measuring it counts characters of a fixed-width font.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
	public class Object
	{
		static readonly List<Object> live = new List<Object>();
		bool destroyed;

		protected Object() { lock(live) live.Add(this); }

		public static void Destroy(Object target)
		{
			if(target == null) return;
			target.destroyed = true;
			lock(live) live.Remove(target);
			target.OnDestroyed();
		}

		internal virtual void OnDestroyed() { }

		internal static T[] Live<T>() where T : Object
		{
			lock(live) return live.OfType<T>().ToArray();
		}

		static bool Alive(Object value) { return !ReferenceEquals(value, null) && !value.destroyed; }

		public static bool operator ==(Object a, Object b) { return Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true; }
		public static bool operator !=(Object a, Object b) { return !(a == b); }
		public override bool Equals(object other) { return ReferenceEquals(this, other); }
		public override int GetHashCode() { return base.GetHashCode(); }
	}

	public sealed class GameObject : Object
	{
		readonly List<Component> components = new List<Component>();
		readonly GameObject parent;

		public GameObject(GameObject parent = null) { this.parent = parent; }

		public Component AddComponent(Type type)
		{
			var component = (Component)Activator.CreateInstance(type);
			component.gameObject = this;
			components.Add(component);
			component.OnAdded();
			return component;
		}

		public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

		public T GetComponentInParent<T>() where T : Component
		{
			for(var owner = this; owner != null; owner = owner.parent)
			{
				var found = owner.components.OfType<T>().FirstOrDefault(c => c != null);
				if(found != null) return found;
			}
			return null;
		}

		internal override void OnDestroyed()
		{
			foreach(var component in components) Destroy(component);
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }

		internal virtual void OnAdded() { }

		public T GetComponentInParent<T>() where T : Component { return gameObject.GetComponentInParent<T>(); }
	}

	public class MonoBehaviour : Component
	{
		internal override void OnAdded() { Send("Awake"); }
		internal override void OnDestroyed() { Send("OnDestroy"); }

		void Send(string message)
		{
			var method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			if(method != null) method.Invoke(this, null);
		}
	}

	public static class Resources
	{
		public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.Live<T>(); }
	}
}

namespace UnityEngine.UI
{
	public class InputField : Component { }

	public class Text : Component
	{
		const int LineLength = 16;
		protected string m_Text = "";

		public string text
		{
			get { return m_Text; }
			set { m_Text = value ?? ""; SetVerticesDirty(); SetLayoutDirty(); }
		}

		/// <summary>What the last redraw drew, and whether the Text asked to be drawn again since.</summary>
		public string Drawn { get; private set; }
		public bool IsDirty { get; private set; }

		public void SetVerticesDirty() { IsDirty = true; }
		public void SetLayoutDirty() { IsDirty = true; }

		/// <summary>The host's canvas update, through either mesh path.</summary>
		public string Redraw(bool direct = false)
		{
			if(direct) OnDirectPopulateMesh();
			else OnPopulateMesh();
			IsDirty = false;
			return Drawn;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected void OnPopulateMesh() { Drawn = m_Text; }

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected void OnDirectPopulateMesh() { Drawn = text; }

		public float preferredWidth
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return Math.Min(text.Length, LineLength) * 8f; }
		}

		public float preferredHeight
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return (Math.Max(m_Text.Length, 1) + LineLength - 1) / LineLength * 16f; }
		}
	}
}
