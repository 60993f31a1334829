using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class GameTests {
	static readonly WebApplication server = RankingServer.Create(new[] { "--urls", "http://127.0.0.1:0" });
	/// <summary>
	/// xUnit makes a new instance for each test, so Lines sees only that test's output.
	/// </summary>
	readonly StringWriter output = new StringWriter();

	static GameTests() {
		// The ranking server's stand-in, reached through the proxy setting before any request.
		server.StartAsync().Wait();
		// After StartAsync, Urls holds the address actually bound, with the chosen port in place
		// of 0.
		HttpClient.DefaultProxy = new WebProxy(server.Urls.First());
	}

	public GameTests() {
		Console.SetOut(output);
		PlayerPrefs.DeleteAll();
		Application.systemLanguage = SystemLanguage.English;
		Application.internetReachability = NetworkReachability.NotReachable;
	}

	/// <summary>
	/// Find gives null for an inactive or missing path, so these helpers throw
	/// NullReferenceException there instead of returning a value.
	/// </summary>
	static string Text(string path) { return GameObject.Find(path).GetComponent<Text>().text; }
	static bool Enabled(string path) { return GameObject.Find(path).GetComponent<Text>().enabled; }
	static GameManager Manager() { return GameObject.Find("Scripts/GameManager").GetComponent<GameManager>(); }

	static void Play(params string[] commands) {
		foreach (string command in commands) TheGame.Command(command);
	}

	/// <summary>
	/// One full round that ends with "again", so the scene is reloaded and ready for the next tap;
	/// each command also runs 2 s of frames.
	/// </summary>
	static void Game(int points) {
		Play("tap");
		for (int i = 0; i < points; i++) Play("point");
		Play("fall", "again");
	}

	/// <summary>
	/// Regex.Escape makes the text literal. Matches are counted over all captured output, so
	/// Play("tap", "fall", "fall") giving 1 shows that the second fall played no sound.
	/// </summary>
	int Lines(string line) { return Regex.Matches(output.ToString(), Regex.Escape(line)).Count; }

	[Fact]
	public void StartScreenInEnglishWithHellLocked() {
		TheGame.Load();
		Assert.Equal("Tap to Start", Text("Canvas/TapPanel/Text"));
		Assert.Equal("Score 0pt", Text("Canvas/ScorePanel/ScoreText"));
		Assert.Equal("Best 0pt", Text("Canvas/ScorePanel/BestText"));
		Assert.Equal("Easy Mode", Text("Canvas/Panel/ModeText"));
		Assert.Equal("Get 100pt to Challenge Hell!", Text("Canvas/Panel/HellText"));
		Assert.Equal("Play Again", Text("Canvas/Panel/Button/Text"));
		Assert.False(GameObject.Find("Canvas/Panel/PlayModeButton").GetComponent<Button>().enabled);
		Assert.False(GameObject.Find("Canvas/Panel/PlayModeButton").GetComponent<Image>().enabled);
		Assert.False(Enabled("Canvas/Panel/PlayModeButton/Text"));
	}

	[Fact]
	public void StartScreenInJapanese() {
		Application.systemLanguage = SystemLanguage.Japanese;
		TheGame.Load();
		Assert.Equal("タップでスタート", Text("Canvas/TapPanel/Text"));
		Assert.Equal("スコア 0pt", Text("Canvas/ScorePanel/ScoreText"));
		Assert.Equal("ベスト 0pt", Text("Canvas/ScorePanel/BestText"));
		Assert.Equal("簡単モード", Text("Canvas/Panel/ModeText"));
		Assert.Equal("もう一回プレイ", Text("Canvas/Panel/Button/Text"));
	}

	[Theory]
	[InlineData(99, false)]
	[InlineData(100, true)]
	public void HellModeUnlocksAtAnEasyBestOf100(int best, bool unlocked) {
		PlayerPrefs.SetInt("bestScore", best);
		TheGame.Load();
		Assert.Equal(unlocked, Enabled("Canvas/Panel/PlayModeButton/Text"));
		Assert.Equal("Play Hell", Text("Canvas/Panel/PlayModeButton/Text"));
		Assert.Equal(!unlocked, Enabled("Canvas/Panel/HellText"));
	}

	[Fact]
	public void HellModeShowsAndSavesTheHellBest() {
		// As the assertions show, gameMode 1 loads Hell mode; the 8-point game then raises
		// hellBestScore from 7 to 8 and leaves the easy best at 3.
		PlayerPrefs.SetInt("gameMode", 1);
		PlayerPrefs.SetInt("bestScore", 3);
		PlayerPrefs.SetInt("hellBestScore", 7);
		TheGame.Load();
		Assert.Equal("Hell Best 7pt", Text("Canvas/ScorePanel/BestText"));
		Assert.Equal("Hell Mode", Text("Canvas/Panel/ModeText"));
		Assert.Equal("Play Easy", Text("Canvas/Panel/PlayModeButton/Text"));
		Assert.False(Enabled("Canvas/Panel/HellText"));
		Game(8);
		Assert.Equal(8, PlayerPrefs.GetInt("hellBestScore"));
		Assert.Equal(3, PlayerPrefs.GetInt("bestScore"));
	}

	[Fact]
	public void TapStartsTheGame() {
		TheGame.Load();
		Play("tap");
		Assert.True(Manager().IsGameStarted());
		Assert.Equal(0f, GameObject.Find("Canvas/TapPanel").GetComponent<Image>().color.a);
		Assert.Null(GameObject.Find("Canvas/TapPanel/Text"));
	}

	[Fact]
	public void EachPointAddsOne() {
		TheGame.Load();
		Play("tap", "point", "point", "point");
		Assert.Equal("Score 3pt", Text("Canvas/ScorePanel/ScoreText"));
	}

	[Fact]
	public void HittingTheFloorPlaysTheSoundOnceAndEndsTheGame() {
		TheGame.Load();
		Play("tap", "fall", "fall");
		Assert.True(Manager().IsGameEnded());
		Assert.Equal(1, Lines("Floor: sound played"));
	}

	[Fact]
	public void GameEndShowsThePanelAndSavesTheBest() {
		TheGame.Load();
		// Could not register at the start: no rank even once the network is back.
		Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
		Play("tap", "point", "point", "point", "fall");
		Assert.Equal("Score 3pt", Text("Canvas/Panel/ScoreText"));
		Assert.Equal("Count 1", Text("Canvas/Panel/CountText"));
		Assert.Equal("No Network", Text("Canvas/Panel/RankText"));
		Assert.Equal("No Network", Text("Canvas/Panel/CountRankText"));
		// Build puts the panel at -1000, so 0 means it has been moved into view.
		Assert.Equal(0f, GameObject.Find("Canvas/Panel").GetComponent<RectTransform>().offsetMin.y);
		Assert.Equal(3, PlayerPrefs.GetInt("bestScore"));
		Application.internetReachability = NetworkReachability.NotReachable;
		Play("again");
		Assert.Equal("Best 3pt", Text("Canvas/ScorePanel/BestText"));
		Game(2);
		Assert.Equal(3, PlayerPrefs.GetInt("bestScore"));
		Assert.Equal(1, PlayerPrefs.GetInt("failedCount"));
		Assert.Equal(2, PlayerPrefs.GetInt("count"));
	}

	[Fact]
	public void A100ptGameUnlocksHellMode() {
		TheGame.Load();
		Play("tap");
		// PointUp is called directly because 100 "point" commands would each run 2 s, 10,000
		// frames in all.
		for (int i = 0; i < 100; i++) Manager().PointUp();
		Play("fall");
		Assert.True(Enabled("Canvas/Panel/PlayModeButton/Text"));
		Assert.True(GameObject.Find("Canvas/Panel/PlayModeButton").GetComponent<Button>().enabled);
	}

	[Fact]
	public void ThreeGamesWithoutANewBestShowAnInterstitial() {
		TheGame.Load();
		// The best stays 0, so none of these 0-point games is a new best.
		Game(0);
		Game(0);
		Assert.Equal(0, Lines("Ad: interstitial shown"));
		Game(0);
		Assert.Equal(1, Lines("Ad: interstitial shown"));
		Assert.Equal(0, PlayerPrefs.GetInt("failedCount"));
	}

	[Fact]
	public void PlayAgainClosesTheBannerAndReloads() {
		TheGame.Load();
		Play("tap", "point", "fall", "again");
		Assert.Equal(1, Lines("Ad: banner closed"));
		Assert.False(Manager().IsGameStarted());
		Assert.Equal("Tap to Start", Text("Canvas/TapPanel/Text"));
		Assert.Equal("Score 0pt", Text("Canvas/ScorePanel/ScoreText"));
	}

	[Fact]
	public void ChangePlayModeSwapsEasyAndHell() {
		PlayerPrefs.SetInt("bestScore", 100);
		TheGame.Load();
		Play("mode");
		Assert.Equal(1, Lines("Ad: banner closed"));
		Assert.Equal("Hell Mode", Text("Canvas/Panel/ModeText"));
		Assert.Equal("Hell Best 0pt", Text("Canvas/ScorePanel/BestText"));
		Play("mode");
		Assert.Equal("Easy Mode", Text("Canvas/Panel/ModeText"));
	}

	static void Online() {
		Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
		TheGame.Load();
		// Runs 50 frames of 0.02 s after load so the requests the scene starts can finish before
		// the test reads PlayerPrefs.
		Application.Run(1f);
	}

	[Fact]
	public void ANewPlayerIsRegistered() {
		Online();
		Assert.Equal(6, PlayerPrefs.GetString("user_hash_id").Length);
		// The server answers with the user list's count after adding, so any successful
		// registration gives 1 or more.
		Assert.True(PlayerPrefs.GetInt("user_id") > 0);
	}

	[Fact]
	public void TheRankIsPostedAndShown() {
		Online();
		Play("tap", "point", "fall");
		Assert.Equal("Rank 1/1", Text("Canvas/Panel/RankText"));
		Assert.Equal("Rank 1/1", Text("Canvas/Panel/CountRankText"));
		// The server can't be reached: the panel says so instead of loading forever.
		WebProxy proxy = (WebProxy) HttpClient.DefaultProxy;
		// Changes Address on the WebProxy that the static constructor installed instead of
		// replacing DefaultProxy, and restores it afterwards so later tests reach the server
		// again.
		Uri address = proxy.Address;
		proxy.Address = new Uri("http://127.0.0.1:1");
		Play("again", "tap", "fall");
		proxy.Address = address;
		Assert.Equal("No Network", Text("Canvas/Panel/RankText"));
	}
}
