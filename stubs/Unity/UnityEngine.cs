// Stand-in for the Unity engine: only the members the game's scripts call, plus the host side
// (scene registry, frames, taps) that the example and the tests drive. Not the engine itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;

namespace UnityEngine {
	public enum SystemLanguage { English, Japanese }
	public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

	public struct Vector2 {
		public float x, y;
		public Vector2(float x, float y) { this.x = x; this.y = y; }
	}

	public struct Color {
		public float r, g, b, a;
		public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
	}

	public class GameObject {
		public readonly string name;
		public readonly GameObject parent;
		public readonly List<GameObject> children = new List<GameObject>();
		private readonly List<Component> components = new List<Component>();
		private bool active = true;

		// Host side: a root object when parent is null.
		public GameObject(string name, GameObject parent = null) {
			this.name = name;
			this.parent = parent;
			(parent == null ? Application.roots : parent.children).Add(this);
		}

		public T AddComponent<T>() where T : Component, new() {
			T component = new T { gameObject = this };
			components.Add(component);
			return component;
		}

		public bool activeInHierarchy { get { return active && (parent == null || parent.activeInHierarchy); } }
		public string path { get { return parent == null ? name : parent.path + "/" + name; } }
		public IEnumerable<GameObject> Tree() { return children.SelectMany(c => c.Tree()).Prepend(this); }
		public IEnumerable<MonoBehaviour> Behaviours() { return components.OfType<MonoBehaviour>(); }

		public static GameObject Find(string path) {
			return Application.roots.SelectMany(r => r.Tree()).FirstOrDefault(o => o.path == path && o.activeInHierarchy);
		}

		public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
		public void SetActive(bool value) { active = value; }

		/// <summary>
		/// A behaviour without the method is skipped silently here, unlike Unity, whose SendMessage
		/// by default logs an error when no receiver has it.
		/// </summary>
		public void SendMessage(string methodName, object value) {
			foreach (MonoBehaviour behaviour in Behaviours().ToList()) {
				behaviour.Call(methodName, value);
			}
		}
	}

	public class Component {
		public GameObject gameObject;
		public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
		public T GetComponentInParent<T>() {
			for (GameObject o = gameObject; o != null; o = o.parent) {
				T component = o.GetComponent<T>();
				if (component != null) return component;
			}
			return default(T);
		}
	}

	public class Behaviour : Component {
		public bool enabled = true;
	}

	public class MonoBehaviour : Behaviour {
		public static void print(object message) { Console.WriteLine(message); }

		/// <summary>
		/// Returns nothing here, unlike Unity, which returns a Coroutine.
		/// </summary>
		public void StartCoroutine(IEnumerator routine) {
			if (routine.MoveNext()) Application.coroutines.Add(routine);
		}

		internal void Call(string methodName, object value = null) {
			MethodInfo method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			if (method != null) method.Invoke(this, method.GetParameters().Length == 0 ? null : new[] { value });
		}
	}

	public class RectTransform : Component {
		public Vector2 offsetMin, offsetMax;
	}

	// Device stand-in: no sound, a line that says it played.
	public class AudioSource : Behaviour {
		public void Play() { Console.WriteLine(gameObject.path + ": sound played"); }
	}

	public class Collision2D { }

	public class WaitForSeconds {
		public readonly float seconds;
		public WaitForSeconds(float seconds) { this.seconds = seconds; }
	}

	public static class Input {
		// Host side: set by the host for the next frame.
		public static bool mouseButtonDown;
		public static bool GetMouseButtonDown(int button) { return button == 0 && mouseButtonDown; }
	}

	/// <summary>
	/// Kept only in memory for the process, unlike Unity, which saves PlayerPrefs to disk between
	/// runs.
	/// </summary>
	public static class PlayerPrefs {
		private static readonly Dictionary<string, object> prefs = new Dictionary<string, object>();
		public static int GetInt(string key, int defaultValue = 0) { return prefs.TryGetValue(key, out object v) ? (int) v : defaultValue; }
		public static void SetInt(string key, int value) { prefs[key] = value; }
		public static string GetString(string key, string defaultValue = "") { return prefs.TryGetValue(key, out object v) ? (string) v : defaultValue; }
		public static void SetString(string key, string value) { prefs[key] = value; }
		public static void DeleteAll() { prefs.Clear(); }
	}

	public static class Application {
		/// <summary>
		/// Settable fields read from the LANG and REACHABILITY environment variables, unlike Unity,
		/// where systemLanguage and internetReachability are read-only properties that report the
		/// device.
		/// </summary>
		public static SystemLanguage systemLanguage = (Environment.GetEnvironmentVariable("LANG") ?? "").StartsWith("ja") ? SystemLanguage.Japanese : SystemLanguage.English;
		public static NetworkReachability internetReachability = Enum.Parse<NetworkReachability>(Environment.GetEnvironmentVariable("REACHABILITY") ?? "ReachableViaLocalAreaNetwork");

		// Host side: the scene builders by name, the loaded scene's roots and coroutines, game time.
		public static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
		internal static readonly List<GameObject> roots = new List<GameObject>();
		internal static readonly List<IEnumerator> coroutines = new List<IEnumerator>();
		private static readonly Dictionary<IEnumerator, float> resumeTimes = new Dictionary<IEnumerator, float>();
		private static float time;
		private const float FRAME = 0.02f;

		public static IEnumerable<GameObject> Objects() { return roots.SelectMany(r => r.Tree()).ToList(); }

		public static void LoadLevel(string name) {
			roots.Clear();
			coroutines.Clear();
			resumeTimes.Clear();
			scenes[name]();
			foreach (string message in new[] { "Awake", "Start" }) {
				foreach (MonoBehaviour behaviour in Objects().SelectMany(o => o.Behaviours())) {
					behaviour.Call(message);
				}
			}
		}

		// Host side: runs frames for the given seconds of game time.
		public static void Run(float seconds) {
			for (float end = time + seconds; time < end; time += FRAME) {
				foreach (string message in new[] { "FixedUpdate", "Update" }) {
					foreach (MonoBehaviour behaviour in Objects().Where(o => o.activeInHierarchy).SelectMany(o => o.Behaviours()).Where(b => b.enabled)) {
						behaviour.Call(message);
					}
				}
				Input.mouseButtonDown = false;
				foreach (IEnumerator routine in coroutines.ToList()) {
					if (routine.Current is WaitForSeconds wait && !resumeTimes.ContainsKey(routine)) resumeTimes[routine] = time + wait.seconds;
					if (resumeTimes.TryGetValue(routine, out float resume) && time < resume) continue;
					resumeTimes.Remove(routine);
					if (!routine.MoveNext()) coroutines.Remove(routine);
				}
			}
		}
	}

	// Real HTTP through HttpClient; the request is done when the constructor returns.
	public class WWW {
		private static readonly HttpClient client = new HttpClient(new HttpClientHandler { UseCookies = false });
		public string error;
		public string text = "";
		public Dictionary<string, string> responseHeaders = new Dictionary<string, string>();

		public WWW(string url) : this(url, null, null) { }

		public WWW(string url, byte[] postData, Dictionary<string, string> headers) {
			HttpRequestMessage request = new HttpRequestMessage(postData == null ? HttpMethod.Get : HttpMethod.Post, url);
			if (postData != null) {
				request.Content = new ByteArrayContent(postData);
				request.Content.Headers.TryAddWithoutValidation("Content-Type", "application/x-www-form-urlencoded");
			}
			foreach (KeyValuePair<string, string> header in headers ?? new Dictionary<string, string>()) {
				request.Headers.TryAddWithoutValidation(header.Key, header.Value);
			}
			try {
				HttpResponseMessage response = client.Send(request);
				text = response.Content.ReadAsStringAsync().Result;
				foreach (KeyValuePair<string, IEnumerable<string>> header in response.Headers) {
					responseHeaders[header.Key.ToUpperInvariant()] = string.Join(", ", header.Value);
				}
				if (!response.IsSuccessStatusCode) error = (int) response.StatusCode + " " + response.ReasonPhrase;
			} catch (Exception e) {
				error = e.Message;
			}
		}
	}

	public class WWWForm {
		private readonly List<string> fields = new List<string>();
		public void AddField(string fieldName, string value) { fields.Add(Uri.EscapeDataString(fieldName) + "=" + Uri.EscapeDataString(value)); }
		public void AddField(string fieldName, int value) { AddField(fieldName, value.ToString()); }
		public byte[] data { get { return System.Text.Encoding.UTF8.GetBytes(string.Join("&", fields)); } }
	}
}

namespace UnityEngine.UI {
	public class Text : Behaviour {
		public string text = "";
	}

	public class Image : Behaviour {
		public Color color = new Color(1f, 1f, 1f, 1f);
		/// <summary>
		/// Takes the target color at once and ignores duration, unlike Unity, which fades to it
		/// over that time.
		/// </summary>
		public void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) { color = targetColor; }
	}

	/// <summary>
	/// Empty here, with no onClick or interactable, unlike Unity's Button.
	/// </summary>
	public class Button : Behaviour { }
}
