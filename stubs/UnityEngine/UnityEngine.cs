// A plain stand-in for the Unity engine, which is not here: only the members that the launcher calls,
// and the player loop that the engine runs. No renderer: GUI draws nothing and puts its texts on a screen line.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
	public enum LogType { Log, Exception }
	public enum SystemLanguage { English, Italian }
	public enum TextAnchor { UpperCenter }

	public class Texture
	{
		public string name;
	}

	public struct Vector2
	{
		public float x, y;
		public Vector2(float x, float y) { this.x = x; this.y = y; }
	}

	public struct Rect
	{
		/// <summary>
		/// Ignores its four arguments, so every Rect is empty here; Unity's Rect keeps the position
		/// and size.
		/// </summary>
		public Rect(float x, float y, float width, float height) { }
	}

	public struct Color
	{
		public static Color white = new Color(1, 1, 1);
		/// <summary>
		/// The channels are dropped, unlike Unity's Color, which stores r, g and b with alpha 1.
		/// </summary>
		public Color(float r, float g, float b) { }
	}

	public static class Mathf
	{
		public static float Clamp01(float value) { return Math.Clamp(value, 0f, 1f); }
	}

	public class GUIStyle
	{
		public TextAnchor alignment;
	}

	public class GUISkin
	{
		public GUIStyle label = new GUIStyle();
		/// <summary>
		/// Any name gives the label style here, whereas Unity looks the name up among the skin's
		/// styles.
		/// </summary>
		public GUIStyle GetStyle(string styleName) { return label; }
	}

	public static class GUI
	{
		public static GUISkin skin = new GUISkin();
		public static Color color;
		internal static List<string> screen = new List<string>();

		public static void DrawTexture(Rect position, Texture image) { }
		public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
		public static void Label(Rect position, string text) { Label(position, text, skin.label); }
		public static void Label(Rect position, string text, GUIStyle style)
		{
			if (!string.IsNullOrEmpty(text))
				screen.Add(text);
		}
		public static bool Button(Rect position, Texture image, GUIStyle style) { return Button(position, image.name); }
		public static bool Button(Rect position, string text)
		{
			screen.Add("[" + text + "]");
			string click;
			return PlayerLoop.Clicks.TryPeek(out click) && click == text && PlayerLoop.Clicks.TryDequeue(out click);
		}
	}

	public static class Debug
	{
		public static void Log(object message)
		{
			Console.WriteLine(message);
			Application.Log(message.ToString(), Environment.StackTrace, LogType.Log);
		}
	}

	public static class Application
	{
		public delegate void LogCallback(string condition, string stackTrace, LogType type);
		static LogCallback logCallback;
		internal static bool quitting;

		public static SystemLanguage systemLanguage
		{
			// Only Italian or English is reported, taken from the current UI culture, while Unity
			// reports the system's language from its full list.
			get { return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "it" ? SystemLanguage.Italian : SystemLanguage.English; }
		}
		public static void RegisterLogCallback(LogCallback handler) { logCallback = handler; }
		internal static void Log(string condition, string stackTrace, LogType type)
		{
			if (logCallback != null)
				logCallback(condition, stackTrace, type);
		}
		public static void Quit() { quitting = true; }
		/// <summary>
		/// Prints the address instead of opening it as Unity does.
		/// </summary>
		public static void OpenURL(string url) { Console.WriteLine(url); }
	}

	public class WWWForm
	{
		internal Dictionary<string, string> fields = new Dictionary<string, string>();
		public void AddField(string fieldName, string value) { fields[fieldName] = value; }
	}

	public class WWW
	{
		static HttpClient client = new HttpClient();
		System.Threading.Tasks.Task<HttpResponseMessage> request;
		public string text;
		public string error;

		public WWW(string url) { request = client.GetAsync(url); }
		public WWW(string url, WWWForm form) { request = client.PostAsync(url, new FormUrlEncodedContent(form.fields)); }

		// the engine finishes the request before it resumes the coroutine that waits for it
		internal void Finish()
		{
			try
			{
				HttpResponseMessage response = request.Result;
				text = response.Content.ReadAsStringAsync().Result;
				if (!response.IsSuccessStatusCode)
					error = (int)response.StatusCode + " " + response.ReasonPhrase;
			}
			catch (AggregateException ex)
			{
				error = ex.InnerException.Message;
			}
		}
	}

	public class MonoBehaviour
	{
		List<IEnumerator> coroutines = new List<IEnumerator>();

		public void StartCoroutine(IEnumerator routine)
		{
			if (routine.MoveNext())
				coroutines.Add(routine);
		}

		internal void ResumeCoroutines()
		{
			foreach (IEnumerator routine in coroutines.ToArray())
			{
				if (routine.Current is WWW)
					((WWW)routine.Current).Finish();
				if (!routine.MoveNext())
					coroutines.Remove(routine);
			}
		}
	}

	// The engine's part: drives one MonoBehaviour frame by frame and prints its screen when it changes.
	public class PlayerLoop
	{
		public static ConcurrentQueue<string> Clicks = new ConcurrentQueue<string>();
		public string Screen = string.Empty;
		MonoBehaviour behaviour;
		bool started;

		public PlayerLoop(MonoBehaviour behaviour)
		{
			this.behaviour = behaviour;
			Application.quitting = false;
		}

		// runs frames until the application quits, or until the screen satisfies the condition
		public void Run(Func<string, bool> until = null)
		{
			if (!started)
			{
				started = true;
				Call("Start");
			}
			while (!Application.quitting && (until == null || !until(Screen)))
			{
				Call("Update");
				behaviour.ResumeCoroutines();
				GUI.screen.Clear();
				Call("OnGUI");
				string screen = string.Join(" | ", GUI.screen);
				if (screen != Screen)
					Console.WriteLine(Screen = screen);
				Thread.Sleep(16);
			}
		}

		void Call(string method)
		{
			try
			{
				behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(behaviour, null);
			}
			catch (TargetInvocationException ex)
			{
				Console.WriteLine(ex.InnerException);
				Application.Log(ex.InnerException.Message, ex.InnerException.StackTrace, LogType.Exception);
			}
		}
	}
}
