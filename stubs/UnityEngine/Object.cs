// Stands in for Unity's object model: Object (destroyed objects compare equal to null), GameObject, Component,
// Behaviour, ScriptableObject and the inspector attributes. The lifecycle itself lives in StandIn/Engine.cs.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
	public class Object
	{
		static int _nextId;
		internal bool _destroyed;
		internal string _name = "";
		internal int _id = ++_nextId;
		internal Object CloneRaw() { var o = (Object)MemberwiseClone(); o._id = ++_nextId; o._destroyed = false; return o; }

		public virtual string name { get { return _name; } set { _name = value; } }
		public override string ToString() { return name + " (" + GetType().Name + ")"; }
		public override bool Equals(object o) { Object other = o as Object; return (o == null || other != null) && this == other; }
		public override int GetHashCode() { return _id; }

		static bool Dead(Object o) { return ReferenceEquals(o, null) || o._destroyed; }
		public static bool operator ==(Object a, Object b)
		{
			if (Dead(a)) return Dead(b);
			return !Dead(b) && ReferenceEquals(a, b);
		}
		public static bool operator !=(Object a, Object b) { return !(a == b); }
		public static implicit operator bool(Object o) { return !Dead(o); }

		public static void Destroy(Object obj) { Engine.Destroy(obj, 0f); }
		public static void DontDestroyOnLoad(Object obj) { Engine.Keep(obj); }
		public static Object Instantiate(Object original) { return Engine.Clone(original, null, null); }
		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) { return Engine.Clone(original, position, rotation); }
		public static T Instantiate<T>(T original) where T : Object { return (T)Engine.Clone(original, null, null); }
		public static Object FindObjectOfType(Type type) { return Engine.Find(type, true); }
		public static T FindObjectOfType<T>() where T : Object { return (T)Engine.Find(typeof(T), true); }
		public static Object[] FindObjectsOfType(Type type) { return Engine.FindAll(type).ToArray(); }
	}

	public class ScriptableObject : Object
	{
		public static ScriptableObject CreateInstance(Type type) { return (ScriptableObject)Engine.CreateAsset(type, type.Name); }
		public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }
	}

	public sealed class GameObject : Object
	{
		internal readonly List<Component> _components = new List<Component>();
		internal bool _active = true, _asset, _placeholder, _kept, _loaded;
		internal int _depth;
		readonly Transform _transform;

		public GameObject(string name) : this(name, false) { }
		public GameObject(string name, params Type[] components) : this(name, false)
		{
			foreach (Type t in components) AddComponent(t);
		}
		internal GameObject(string name, bool asset)
		{
			_name = name;
			_asset = asset;
			_transform = new Transform();
			_transform._go = this;
			_components.Add(_transform);
			if (!asset) Engine.Register(this);
		}

		public Transform transform { get { return _transform; } }
		public GameObject gameObject { get { return this; } }
		public int layer { get; set; }
		public bool activeSelf { get { return _active; } }
		public bool activeInHierarchy
		{
			get { return !_asset && !_destroyed && _active && (_transform.parent == null || _transform.parent.gameObject.activeInHierarchy); }
		}

		public void SetActive(bool value) { Engine.SetActive(this, value); }

		public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
		public Component AddComponent(Type type) { return Engine.AddComponent(this, type); }

		public Component GetComponent(Type type)
		{
			foreach (Component c in _components)
				if (!c._destroyed && type.IsInstanceOfType(c)) return c;
			// A placeholder object creates the missing concrete component on lookup and returns
			// it, so such an object never yields null for these types. Unity's GetComponent never
			// adds a component and returns null when none matches.
			if (_placeholder && !_destroyed && typeof(Component).IsAssignableFrom(type) && !type.IsAbstract && type != typeof(Transform))
				return AddComponent(type);
			return null;
		}
		public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
		public Component[] GetComponents(Type type)
		{
			return _components.FindAll(c => !c._destroyed && type.IsInstanceOfType(c)).ToArray();
		}
		public T[] GetComponents<T>() { return Array.ConvertAll(GetComponents(typeof(T)), c => (T)(object)c); }
		public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
		public T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			var list = new List<T>();
			Collect(this, typeof(T), includeInactive, list);
			return list.ToArray();
		}
		static void Collect<T>(GameObject g, Type type, bool inactive, List<T> list)
		{
			if (!inactive && !g.activeInHierarchy && !g._asset) return;
			foreach (Component c in g._components)
				if (!c._destroyed && type.IsInstanceOfType(c)) list.Add((T)(object)c);
			foreach (Transform t in g._transform._children.ToArray()) Collect(t.gameObject, type, inactive, list);
		}
	}

	public class Component : Object
	{
		internal GameObject _go;
		public GameObject gameObject { get { return _go; } }
		public Transform transform { get { return _go.transform; } }
		public override string name { get { return _go.name; } set { _go.name = value; } }
		public Collider collider { get { return _go.GetComponent<Collider>(); } }
		public Rigidbody rigidbody { get { return _go.GetComponent<Rigidbody>(); } }
		public Renderer renderer { get { return _go.GetComponent<Renderer>(); } }
		public ParticleSystem particleSystem { get { return _go.GetComponent<ParticleSystem>(); } }

		public T GetComponent<T>() { return _go.GetComponent<T>(); }
		public T[] GetComponentsInChildren<T>(bool includeInactive) { return _go.GetComponentsInChildren<T>(includeInactive); }
	}

	public class Behaviour : Component
	{
		bool _enabled = true;
		public bool enabled
		{
			get { return _enabled; }
			set { if (_enabled == value) return; _enabled = value; Engine.Refresh(this); }
		}
		public bool isActiveAndEnabled { get { return _enabled && _go.activeInHierarchy; } }
	}

	// Inspector and editor attributes: kept only so that the files compile; SerializeField also marks a field for placeholders.
	[AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
	[AttributeUsage(AttributeTargets.Class)] public sealed class SelectionBase : Attribute { }
	[AttributeUsage(AttributeTargets.Field)] public abstract class PropertyAttribute : Attribute { }
	[AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
	public class SpaceAttribute : PropertyAttribute { public SpaceAttribute(float height) { } }
}
