/*
 * Plays one thunder clip scaled by how far the requested distance and side differ from the clip's
 * own, then removes the sound and destroys its object once playback ends.
 */
using UnityEngine;

public class Thunder : MonoBehaviour {

	AudioSource audioSource;
	
	public void SetSound(TimeWeatherManager.ThunderSound thunderSound, int dist, int side)
	{
		// Each step of dist beyond Dist lowers both volume and pitch by a quarter.
		audioSource = Useful.AddSoundEffect(
			this.gameObject,
			thunderSound.Clip,
			false,
			thunderSound.Volume * (1 - 0.25f * (dist - thunderSound.Dist)),
			1 - 0.25f * (dist - thunderSound.Dist),
			false,
			0.25f * (side - thunderSound.Side),
			99,
			1,
			500);
		
		audioSource.Play();
	}
	
	// Update is called once per frame
	void Update () {

		if( audioSource != null && !audioSource.isPlaying )
		{
			Useful.RemoveSoundSource(audioSource, null);
			Destroy(this.gameObject);
		}
	}


}
