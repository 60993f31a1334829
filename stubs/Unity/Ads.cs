// Stand-ins for the ad service's scripts: no real ad, one line that says what was done.
using UnityEngine;

public class GoogleMobileAdsInterstitial : MonoBehaviour {
	public void OnAd() { print("Ad: interstitial shown"); }
}

public class GoogleMobileAdsBannerScript : MonoBehaviour {
	public void Close() { print("Ad: banner closed"); }
}
