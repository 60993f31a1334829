/*
 * On each 2D collision, the floor plays its sound only if the game has not ended yet, then asks
 * GameManager to end the game.
 */
using UnityEngine;

public class FloorColliderController : MonoBehaviour {
	private GameManager gameManager;

	void Awake() {
		GameObject gameManagerGameObject = GameObject.Find("Scripts/GameManager");
		gameManager = gameManagerGameObject.GetComponent<GameManager>();
	}

	void OnCollisionEnter2D(Collision2D other) {
		if(!gameManager.IsGameEnded()) {
			AudioSource audioSource = GetComponent<AudioSource>();
			audioSource.Play();
		}

		gameManager.GameEnd();
	}
}
