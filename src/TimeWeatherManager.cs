using UnityEngine;

public class TimeWeatherManager : MonoBehaviour
{
    /// <summary>
    /// A thunder clip recorded at distance Dist and side Side; Thunder.SetSound scales it to its own.
    /// </summary>
    [System.Serializable]
    public class ThunderSound
    {
        public AudioClip Clip;
        public float Volume;
        public int Dist;
        public int Side;
    }
}
