// Stands in for Unity's uGUI pieces the chat uses (UnityEngine.UI InputField/Text, UnityEngine.Events UnityEvent,
// UnityEngine.EventSystems EventSystem) and the text generator that measures text. Text is measured at a fixed
// average glyph width: half the font size per character, markup tags not counted.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine.Events
{
	public delegate void UnityAction<T0>(T0 arg0);

	public class UnityEvent<T0>
	{
		readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();
		public void AddListener(UnityAction<T0> call) { _calls.Add(call); }
		public void Invoke(T0 arg0) { foreach (UnityAction<T0> c in _calls.ToArray()) c(arg0); }
	}
}

namespace UnityEngine.EventSystems
{
	public class EventSystem : UnityEngine.MonoBehaviour
	{
		static EventSystem _current;
		/// <summary>The scene's event system; made on first use when the scene has none.</summary>
		public static EventSystem current
		{
			get
			{
				if (_current == null)
				{
					_current = FindObjectOfType(typeof(EventSystem)) as EventSystem;
					if (_current == null) _current = new GameObject("EventSystem").AddComponent<EventSystem>();
				}
				return _current;
			}
			set { _current = value; }
		}
		/// <summary>True only while the selection is being moved to another control; the host never moves it.</summary>
		public bool alreadySelecting { get; internal set; }
	}
}

namespace UnityEngine.UI
{
	using UnityEngine.Events;

	public class Graphic : UnityEngine.MonoBehaviour
	{
		public Color color { get; set; } = Color.white;
	}

	public class Text : Graphic
	{
		TextGenerator _generator;
		public string text { get; set; } = "";
		public int fontSize { get; set; } = 14;
		public TextGenerator cachedTextGenerator { get { return _generator ?? (_generator = new TextGenerator()); } }
		public TextGenerationSettings GetGenerationSettings(Vector2 extents)
		{
			return new TextGenerationSettings { fontSize = fontSize, generationExtents = extents, color = color };
		}
		public void CalculateLayoutInputHorizontal() { }
	}

	public class InputField : UnityEngine.MonoBehaviour
	{
		public class SubmitEvent : UnityEvent<string> { }
		public class OnChangeEvent : UnityEvent<string> { }

		protected TouchScreenKeyboard m_Keyboard;
		string _text = "";
		public string text
		{
			get { return _text; }
			set
			{
				string v = value ?? "";
				if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
				if (v == _text) return;
				_text = v;
				onValueChange.Invoke(_text);
			}
		}
		public int characterLimit { get; set; }
		public bool isFocused { get; private set; }
		public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
		public OnChangeEvent onValueChange { get; set; } = new OnChangeEvent();
		public void ActivateInputField() { isFocused = true; }
		/// <summary>What the host does when the user has typed into the field and leaves it.</summary>
		internal void EndEdit() { isFocused = false; onEndEdit.Invoke(_text); }
	}
}

namespace UnityEngine
{
	public struct TextGenerationSettings
	{
		public int fontSize;
		public Color color;
		public Vector2 generationExtents;
	}

	public class TextGenerator
	{
		static readonly Regex Tags = new Regex("<[^>]*>");
		public float GetPreferredWidth(string str, TextGenerationSettings settings)
		{
			string plain = Tags.Replace(str ?? "", "");
			return plain.Length * (settings.fontSize > 0 ? settings.fontSize : 14) * 0.5f;
		}
	}
}
