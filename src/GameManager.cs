/*
 * Runs one play session. It shows the UI in Japanese or English, counts the points that PointUp
 * adds, and on GameEnd stores each mode's best score, a failure count and a play count in
 * PlayerPrefs, slides the result panel up and fetches an online rank. The gameMode key, flipped by
 * ChangePlayMode and read on each scene load, picks easy or hell mode, and hell mode is offered
 * once the easy best reaches 100. Each network chain first GETs a token and a session cookie, then
 * POSTs a form with both: one chain registers a random user id, the other submits the score and
 * shows ranks. Reload and ChangePlayMode reload the scene, which starts this component over with
 * fresh fields.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;

public class GameManager : MonoBehaviour {
	/// <summary>
	/// Set by Update on a primary press or by GameStart, and stays true until the scene reloads.
	/// </summary>
	private bool isGameStarted = false;
	/// <summary>
	/// Set only by GameEnd. It blocks any second GameEnd and starts the panel slide in FixedUpdate.
	/// </summary>
	private bool isGameEnded = false;
	/// <summary>
	/// Turns true once the result panel has reached its place, which stops further movement.
	/// </summary>
	private bool isPanel = false;
	/// <summary>
	/// Cleared only when Awake finds no stored user_hash_id and no network. GameEnd then shows the
	/// no-network text instead of fetching a rank.
	/// </summary>
	private bool isRegist = true;
	private RectTransform panelRectTransform;

	/// <summary>
	/// Values stored under the gameMode key; PostRank sends them with 5 added.
	/// </summary>
	private const int MODE_NORMAL = 0;
	private const int MODE_HELL = 1;

	private const int POINT_HELL = 100;

	private Text bestScoreText;
	private Text scoreText;
	/// <summary>
	/// Points in the current run, raised by PointUp and submitted by PostRank.
	/// </summary>
	private int score = 0;

	void Awake() {
		// These locals hide the score field and only serve as label prefixes below.
		string score = "Score ";
		string best = "Best ";
		string hellBest = "Hell Best ";

		if(Application.systemLanguage == SystemLanguage.Japanese) {
			Text text = GameObject.Find("Canvas/TapPanel/Text").GetComponent<Text>();
			text.text = "タップでスタート";
			score = "スコア ";
			best = "ベスト ";
			hellBest = "地獄ベスト ";
		}

		GameObject panel = GameObject.Find("Canvas/Panel");
		panelRectTransform = panel.GetComponent<RectTransform>();

		GameObject scoreTextGameObject = GameObject.Find("Canvas/ScorePanel/ScoreText");
		GameObject bestScoreTextGameObject = GameObject.Find("Canvas/ScorePanel/BestText");

		scoreText = scoreTextGameObject.GetComponent<Text>();
		scoreText.text = score + "0pt";

		bestScoreText = bestScoreTextGameObject.GetComponent<Text>();
		// Shows the stored best for the current mode, which reads 0 before any finished run, e.g.
		// "Best 0pt".
		if(PlayerPrefs.GetInt("gameMode", MODE_NORMAL) == MODE_NORMAL) {
			bestScoreText.text = best + PlayerPrefs.GetInt("bestScore", 0) + "pt";
		} else {
			bestScoreText.text = hellBest + PlayerPrefs.GetInt("hellBestScore", 0) + "pt";
		}

		// Registration runs only while no user_hash_id is stored; CreateUserRegistration stores
		// one on success, so later loads skip this.
		string userHashId = PlayerPrefs.GetString("user_hash_id", string.Empty);
		if (userHashId == string.Empty) {
			// With no network, isRegist is cleared so this session shows no rank; either reachable
			// connection type starts the registration chain.
			switch (Application.internetReachability) {
			 case NetworkReachability.NotReachable:
				 isRegist = false;
				 break;
			 case NetworkReachability.ReachableViaCarrierDataNetwork:
				 StartCoroutine (NewUserRegistration ());
				 break;
			 case NetworkReachability.ReachableViaLocalAreaNetwork:
				 StartCoroutine (NewUserRegistration ());
				 break;
			}
		}
	}

	void Start() {
		Text modeText = GameObject.Find("Canvas/Panel/ModeText").GetComponent<Text>();
		Text hellText = GameObject.Find("Canvas/Panel/HellText").GetComponent<Text>();

		Button playModeButton = GameObject.Find("Canvas/Panel/PlayModeButton").GetComponent<Button>();
		Text playModeButtonText = GameObject.Find("Canvas/Panel/PlayModeButton/Text").GetComponent<Text>();

		string normalMode = "Easy Mode";
		string hellMode = "Hell Mode";
		string playNormalModeString = "Play Easy";
		string playHellModeString = "Play Hell";
		string tryAgainString = "Play Again";
		string disableHellModeString = "Get 100pt to Challenge Hell!";

		if(Application.systemLanguage == SystemLanguage.Japanese) {
			normalMode = "簡単モード";
			hellMode = "地獄モード";
			playNormalModeString = "簡単モードをプレイ";
			playHellModeString = "地獄モードをプレイ";
			tryAgainString = "もう一回プレイ";
			disableHellModeString = "100ptゲットで地獄モードにチャレンジ";
		}

		modeText.text = normalMode;
		playModeButtonText.text = playHellModeString;
		hellText.text = disableHellModeString;
		Text tryAgainButtonText = GameObject.Find("Canvas/Panel/Button/Text").GetComponent<Text>();
		tryAgainButtonText.text = tryAgainString;

		// In hell mode the button offers a return to easy and the unlock hint is hidden; in easy
		// mode the hint stays only while the easy best is under 100.
		if(PlayerPrefs.GetInt("gameMode", MODE_NORMAL) == MODE_HELL) {
			modeText.text = hellMode;
			hellText.enabled = false;
			playModeButtonText.text = playNormalModeString;
		} else if(PlayerPrefs.GetInt("bestScore", 0) < POINT_HELL) {
			// 簡単モードで100pt未満なら地獄モードはやらせない
			playModeButton.enabled = false;
			playModeButtonText.enabled = false;
			// Also hides the button's background Image, found from the text upward through its
			// parents; GameEnd re-enables these same three parts.
			playModeButtonText.GetComponentInParent<Image>().enabled = false;
		} else {
			// 簡単モードで100pt以上なら地獄モードの案内は出さない
			hellText.enabled = false;
		}
	}

	void Update() {
		// A primary button press marks the game started directly, without the tap panel fade that
		// GameStart does.
		if(Input.GetMouseButtonDown(0)) {
			isGameStarted = true;
		}
	}

	void FixedUpdate() {
		// After the game ends, the panel moves up 50 units each physics step and stops only when
		// its bottom offset lands exactly on 0, e.g. a start of -500 takes ten steps.
		if(IsGameEnded() && !isPanel) {
			float newBottom = panelRectTransform.offsetMin.y;
			float newTop = panelRectTransform.offsetMax.y;

			newBottom += 50.0f;
			newTop += 50.0f;

			panelRectTransform.offsetMin = new Vector2(panelRectTransform.offsetMin.x, newBottom);
			panelRectTransform.offsetMax = new Vector2(panelRectTransform.offsetMax.x, newTop);

			if(newBottom == 0) {
				isPanel = true;
			}
		}
	}

	public bool IsGameStarted() {
		return isGameStarted;
	}

	public bool IsGameEnded() {
		return isGameEnded;
	}

	/// <summary>
	/// Waits one second, shows the interstitial ad, then resets the failure counter, so the next ad
	/// needs three more failed runs.
	/// </summary>
	IEnumerator OnAd() {
		yield return new WaitForSeconds(1f);
		GameObject gameObject = GameObject.Find("Scripts/GoogleMobileAdsInterstitial");
		GoogleMobileAdsInterstitial ad = gameObject.GetComponent<GoogleMobileAdsInterstitial>();
		ad.OnAd();

		PlayerPrefs.SetInt("failedCount", 0);
	}

	public void GameEnd() {
		// The ended flag makes this body run once per scene load, even though the floor calls it
		// on every collision.
		if(!IsGameEnded()) {
			isGameEnded = true;

			string scoreString = "Score ";
			string countString = "Count ";
			if(Application.systemLanguage == SystemLanguage.Japanese) {
				scoreString = "スコア ";
				countString = "回数 ";
			}

			string noRankString = "Rank Loading...";
			if(Application.systemLanguage == SystemLanguage.Japanese) {
				noRankString = "ランクの読み込み中";
			}

			Text panelRankText = GameObject.Find("Canvas/Panel/RankText").GetComponent<Text>();
			panelRankText.text = noRankString;
			Text panelCountRankText = GameObject.Find("Canvas/Panel/CountRankText").GetComponent<Text>();
			panelCountRankText.text = noRankString;

			// A new best for the current mode is stored. Any other result, a tie included, adds
			// one to the failure counter shared by both modes, e.g. best 40 and score 40 counts as
			// a failure.
			if(PlayerPrefs.GetInt("gameMode", MODE_NORMAL) == MODE_NORMAL) {
				if(score > PlayerPrefs.GetInt("bestScore", 0)) {
					PlayerPrefs.SetInt("bestScore", score);
				} else {
					PlayerPrefs.SetInt("failedCount", PlayerPrefs.GetInt("failedCount", 0) + 1);
				}
			} else {
				if(score > PlayerPrefs.GetInt("hellBestScore", 0)) {
					PlayerPrefs.SetInt("hellBestScore", score);
				} else {
					PlayerPrefs.SetInt("failedCount", PlayerPrefs.GetInt("failedCount", 0) + 1);
				}
			}

			// ベストを更新できなかった回数が3回に達したら広告を表示
			if(PlayerPrefs.GetInt("failedCount", 0) >= 3) {
				StartCoroutine(OnAd());
			}

			// 簡単モードのベストが100pt以上なら地獄モードをプレイ可能に
			if(PlayerPrefs.GetInt("gameMode", MODE_NORMAL) == MODE_NORMAL && PlayerPrefs.GetInt("bestScore", 0) >= POINT_HELL) {
				Button playModeButton = GameObject.Find("Canvas/Panel/PlayModeButton").GetComponent<Button>();
				Text playModeButtonText = GameObject.Find("Canvas/Panel/PlayModeButton/Text").GetComponent<Text>();
				playModeButton.enabled = true;
				playModeButtonText.enabled = true;
				playModeButtonText.GetComponentInParent<Image>().enabled = true;
			}

			// Finished runs across both modes and all sessions; shown here and sent with the
			// score.
			int count = PlayerPrefs.GetInt("count", 0);
			count = count + 1;
			PlayerPrefs.SetInt("count", count);

			Text text = GameObject.Find("Canvas/Panel/ScoreText").GetComponent<Text>();
			text.text = scoreString + score + "pt";

			Text countText = GameObject.Find("Canvas/Panel/CountText").GetComponent<Text>();
			countText.text = countString + count;

			// The rank texts keep the loading text until the GetRank chain replaces it with ranks
			// or with the no-network text.
			if(!isRegist) {
				NoNetwork();
			} else {
				switch (Application.internetReachability) {
				 case NetworkReachability.NotReachable:
					 NoNetwork();
					 break;
				 case NetworkReachability.ReachableViaCarrierDataNetwork:
					 StartCoroutine (GetRank ());
					 break;
				 case NetworkReachability.ReachableViaLocalAreaNetwork:
					 StartCoroutine (GetRank ());
					 break;
				}
			}
		}
	}

	/// <summary>
	/// Overwrites both rank texts. Called when offline, when unregistered this session, or when
	/// either rank request fails.
	/// </summary>
	public void NoNetwork() {
		string noRankString = "No Network";
		if(Application.systemLanguage == SystemLanguage.Japanese) {
			noRankString = "ネットワーク不通";
		}

		Text panelRankText = GameObject.Find("Canvas/Panel/RankText").GetComponent<Text>();
		panelRankText.text = noRankString;
		Text panelCountRankText = GameObject.Find("Canvas/Panel/CountRankText").GetComponent<Text>();
		panelCountRankText.text = noRankString;
	}

	/// <summary>
	/// Fades the tap panel's image to transparent over 0.2 seconds and hides its prompt, but only
	/// while the game is not yet marked started.
	/// </summary>
	public void GameStart() {
		if(!IsGameStarted()) {
			isGameStarted = true;
			GameObject tapPanel = GameObject.Find("Canvas/TapPanel");
			Color fade = new Color(1f, 1f, 1f, 0f);
			tapPanel.GetComponent<Image>().CrossFadeColor(fade, 0.2f, true, true);
			GameObject tapText = GameObject.Find("Canvas/TapPanel/Text");
			tapText.SetActive(false);
		}
	}

	public void PointUp() {
		score = score + 1;

		string scoreString = "Score ";
		if(Application.systemLanguage == SystemLanguage.Japanese) {
			scoreString = "スコア ";
		}

		scoreText.text = scoreString + score + "pt";
	}

	/// <summary>
	/// Closes the banner, then reloads the scene, so a fresh run starts with score 0 in the stored
	/// mode.
	/// </summary>
	public void Reload() {
		GameObject gameObject = GameObject.Find("Scripts/GoogleMobileAdsBannerScript");
		GoogleMobileAdsBannerScript bannerAd = gameObject.GetComponent<GoogleMobileAdsBannerScript>();
		bannerAd.Close();

		Application.LoadLevel("TheGame");
	}

	/// <summary>
	/// Flips the stored mode between 0 and 1 before reloading, so Awake and Start read the new mode
	/// and its best score.
	/// </summary>
	public void ChangePlayMode() {
		GameObject gameObject = GameObject.Find("Scripts/GoogleMobileAdsBannerScript");
		GoogleMobileAdsBannerScript bannerAd = gameObject.GetComponent<GoogleMobileAdsBannerScript>();
		bannerAd.Close();

		if(PlayerPrefs.GetInt("gameMode", MODE_NORMAL) == MODE_HELL) {
			PlayerPrefs.SetInt("gameMode", MODE_NORMAL);
		} else {
			PlayerPrefs.SetInt("gameMode", MODE_HELL);
		}

		Application.LoadLevel("TheGame");
	}

	/// <summary>
	/// LitJson fills these public fields from JSON keys with the same names.
	/// </summary>
	public class TokenData {
		public bool success;
		public string token;
	}

	public class UserIdData {
		public bool success;
		public int user_id;
	}

	public class RankData {
		public bool success;
		public System.Collections.Generic.Dictionary<string, int> rank;
	}

	/// <summary>
	/// First registration step: the GET returns a JSON token, and the value under the SET-COOKIE
	/// header key is passed on so the POST uses the same session.
	/// </summary>
	IEnumerator NewUserRegistration() {
		WWW www = new WWW("http://ranking.example/ranking/users/new.json");
	
		yield return www;
	
		if (www.error == null) {
			string cookie = string.Empty;
			foreach(System.Collections.Generic.KeyValuePair<string,string> kv in www.responseHeaders) {
				if(kv.Key == "SET-COOKIE") {
					cookie = kv.Value;
				}
			}
			TokenData data = LitJson.JsonMapper.ToObject<TokenData>(www.text);
			StartCoroutine(CreateUserRegistration(data.token, cookie));
		} else {
			print ("something wrong: " + www.text);
		}
	}

	IEnumerator CreateUserRegistration(string token, string cookie) {
		// Posts a random 6-character id with the token and cookie. On success, the returned
		// user_id and this id are stored, which marks the device registered; on failure it only
		// prints, so a later load tries again.
		string user_hash_id = RandomString (6);
		WWWForm form = new WWWForm ();
		form.AddField ("user[user_hash_id]", user_hash_id);
		form.AddField ("authenticity_token", token);
		System.Collections.Generic.Dictionary<string, string> headers = new System.Collections.Generic.Dictionary<string, string> ();
		headers.Add ("Cookie", cookie);
		WWW www = new WWW ("http://ranking.example/ranking/users.json", form.data, headers);
		
		yield return www;
		
		if (www.error == null) {
			print ("success: " + www.text);

			UserIdData data = LitJson.JsonMapper.ToObject<UserIdData>(www.text);
			PlayerPrefs.SetInt("user_id", data.user_id);
			PlayerPrefs.SetString("user_hash_id", user_hash_id);
		} else {
			print ("something wrong: " + www.text);
		}
	}

	/// <summary>
	/// Uses the same token-and-cookie step as registration, then calls PostRank; a failed request
	/// shows the no-network text.
	/// </summary>
	IEnumerator GetRank() {
		WWW www = new WWW("http://ranking.example/ranking/user_high_scores/new.json");
	
		yield return www;
	
		if (www.error == null) {
			string cookie = string.Empty;
			foreach(System.Collections.Generic.KeyValuePair<string,string> kv in www.responseHeaders) {
				if(kv.Key == "SET-COOKIE") {
					cookie = kv.Value;
				}
			}
			TokenData data = LitJson.JsonMapper.ToObject<TokenData>(www.text);
			StartCoroutine(PostRank(data.token, cookie));
		} else {
			print ("something wrong: " + www.text);
			NoNetwork();
		}
	}

	IEnumerator PostRank(string token, string cookie) {
		// The stored mode plus 5, so easy sends 5 and hell sends 6.
		int gameMode = PlayerPrefs.GetInt("gameMode", MODE_NORMAL) + 5;
		WWWForm form = new WWWForm();
		form.AddField("user_high_score[user_hash_id]", PlayerPrefs.GetString("user_hash_id", string.Empty));
		form.AddField("user_high_score[user_id]", PlayerPrefs.GetInt("user_id"));
		form.AddField("user_high_score[game_mode]", gameMode);
		form.AddField("user_high_score[score]", score);
		form.AddField("user_high_score[count]", PlayerPrefs.GetInt("count"));
		form.AddField("authenticity_token", token);
		System.Collections.Generic.Dictionary<string, string> headers = new System.Collections.Generic.Dictionary<string, string>();
		headers.Add ("Cookie", cookie);
		WWW www = new WWW("http://ranking.example/ranking/user_high_scores.json", form.data, headers);
		yield return www;
	
		if (www.error == null) {
			print ("success: " + www.text);
			RankData data = LitJson.JsonMapper.ToObject<RankData>(www.text);

			// Reads four values from the rank object; if a key is missing, the indexer throws and
			// the loading text stays.
			int mc = data.rank["mc"];
			int mr = data.rank["mr"];
			int mcc = data.rank["mcc"];
			int mcr = data.rank["mcr"];

			string rankString = "Rank ";
			if(Application.systemLanguage == SystemLanguage.Japanese) {
				rankString = "ランク ";
			}

			Text panelRankText = GameObject.Find("Canvas/Panel/RankText").GetComponent<Text>();
			// Shown as mr over mc and mcr over mcc, e.g. mr 3 and mc 120 give "Rank 3/120".
			panelRankText.text = rankString + mr + "/" + mc;

			Text panelCountRankText = GameObject.Find("Canvas/Panel/CountRankText").GetComponent<Text>();
			panelCountRankText.text = rankString + mcr + "/" + mcc;
		} else {
			print ("something wrong: " + www.text);
			NoNetwork();
		}
	}

	private const string _chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

	/// <summary>
	/// Maps each random byte to a symbol by remainder, e.g. byte 40 gives 40 % 36 = 4, the letter
	/// E; a size of 6 yields a 6-character id.
	/// </summary>
	private string RandomString(int size) {
		char[] buffer = new char[size];
		byte[] randomBytes = new byte[size];
		System.Security.Cryptography.RNGCryptoServiceProvider rng = new System.Security.Cryptography.RNGCryptoServiceProvider();
		rng.GetBytes(randomBytes);
		for (int i = 0; i < size; i++) {
			buffer[i] = _chars[randomBytes[i] % _chars.Length];
		}
		return new string(buffer);
	}
}
