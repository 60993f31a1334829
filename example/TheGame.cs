// The host's part: builds the scene "TheGame", runs its frames and turns typed commands into taps, clicks and hits.
using System;
using UnityEngine;
using UnityEngine.UI;

public static class TheGame {
	/// <summary>
	/// Load registers Build under the scene name before calling LoadLevel, which looks the builder
	/// up in Application.scenes, runs it and then calls Awake and then Start on the built
	/// behaviours; without the registration the lookup throws KeyNotFoundException.
	/// </summary>
	public static void Load() {
		Application.scenes["TheGame"] = Build;
		Application.LoadLevel("TheGame");
	}

	/// <summary>
	/// The scripts and tests find these objects by path, such as "Canvas/Panel/PlayModeButton", so
	/// renaming or reparenting one makes GameObject.Find return null for it.
	/// </summary>
	static void Build() {
		GameObject scripts = new GameObject("Scripts");
		new GameObject("GameManager", scripts).AddComponent<GameManager>();
		new GameObject("GoogleMobileAdsInterstitial", scripts).AddComponent<GoogleMobileAdsInterstitial>();
		new GameObject("GoogleMobileAdsBannerScript", scripts).AddComponent<GoogleMobileAdsBannerScript>();

		GameObject canvas = new GameObject("Canvas");
		GameObject tapPanel = new GameObject("TapPanel", canvas);
		tapPanel.AddComponent<Image>();
		Label(tapPanel, "Text").text = "Tap to Start";
		GameObject scorePanel = new GameObject("ScorePanel", canvas);
		Label(scorePanel, "ScoreText");
		Label(scorePanel, "BestText");

		// The game-over panel waits below the screen until the game ends.
		GameObject panel = new GameObject("Panel", canvas);
		RectTransform rect = panel.AddComponent<RectTransform>();
		// Both corners move by the same -1000, so the rect shifts down without changing size;
		// offsetMin.y reaching 0 means the panel is on screen.
		rect.offsetMin = new Vector2(0f, -1000f);
		rect.offsetMax = new Vector2(0f, -1000f);
		foreach (string name in new[] { "ModeText", "HellText", "ScoreText", "CountText", "RankText", "CountRankText" }) {
			Label(panel, name);
		}
		foreach (string name in new[] { "PlayModeButton", "Button" }) {
			GameObject button = new GameObject(name, panel);
			button.AddComponent<Button>();
			button.AddComponent<Image>();
			Label(button, "Text");
		}

		GameObject floor = new GameObject("Floor");
		floor.AddComponent<FloorColliderController>();
		floor.AddComponent<AudioSource>();
	}

	static Text Label(GameObject parent, string name) {
		return new GameObject(name, parent).AddComponent<Text>();
	}

	static GameManager Manager() {
		return GameObject.Find("Scripts/GameManager").GetComponent<GameManager>();
	}

	public static void Command(string command) {
		switch (command) {
		 case "tap":
			 Manager().GameStart();
			 // The stub Input clears this flag after the first frame's FixedUpdate and Update, so
			 // only one frame sees the click.
			 Input.mouseButtonDown = true;
			 break;
		 case "point":
			 Manager().PointUp();
			 break;
		 case "fall":
			 // Sends OnCollisionEnter2D with an empty Collision2D to each behaviour on Floor.
			 GameObject.Find("Floor").SendMessage("OnCollisionEnter2D", new Collision2D());
			 break;
		 case "again":
			 Manager().Reload();
			 break;
		 case "mode":
			 // A disabled button takes no click.
			 if (GameObject.Find("Canvas/Panel/PlayModeButton").GetComponent<Button>().enabled) {
				 Manager().ChangePlayMode();
			 }
			 break;
		 default:
			 Console.WriteLine("commands: tap, point, fall, again, mode");
			 // Return instead of break, so an unknown command advances no game time.
			 return;
		}
		// Each accepted command runs 2 s of game time, which is 100 frames of 0.02 s, so
		// coroutines waiting up to that long resume before Print.
		Application.Run(2f);
	}

	public static void Print() {
		foreach (GameObject o in Application.Objects()) {
			Text text = o.GetComponent<Text>();
			// Print lists only enabled Text on active objects, in tree order.
			if (text != null && text.enabled && o.activeInHierarchy) {
				Console.WriteLine(o.path + ": " + text.text);
			}
		}
		Console.WriteLine("Canvas/Panel bottom: " + GameObject.Find("Canvas/Panel").GetComponent<RectTransform>().offsetMin.y);
	}

	static void Main() {
		Load();
		Print();
		string line;
		// Reads until ReadLine gives null at the end of input.
		while ((line = Console.ReadLine()) != null) {
			Command(line.Trim());
			Print();
		}
	}
}
