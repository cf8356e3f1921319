using UnityEngine;

/// <summary>
/// Sits beside the music's AudioSource and splits its spectrum each frame into the bass, mid and
/// treble volumes that MakeCubes hands to the particles.
/// </summary>
public class AudioData : MonoBehaviour {

    public float bassVol, midVol, trebleVol, avgVol;
    AudioSource source;
    float[] spectrum = new float[512];

    void Start()
    {
        source = GetComponent<AudioSource>();
    }

    /// <summary>
    /// Each volume is the sum of its bins: bass below 250 Hz, mid up to 4000 Hz, treble above.
    /// </summary>
    void Update()
    {
        source.GetSpectrumData(spectrum, 0, FFTWindow.Blackman);
        // The bins span 0 Hz to half the output rate.
        float binWidth = AudioSettings.outputSampleRate / 2f / spectrum.Length;
        bassVol = midVol = trebleVol = 0;
        for (int i = 0; i < spectrum.Length; i++)
        {
            float frequency = i * binWidth;
            if (frequency < 250)
            {
                bassVol += spectrum[i];
            }
            else if (frequency <= 4000)
            {
                midVol += spectrum[i];
            }
            else
            {
                trebleVol += spectrum[i];
            }
        }
        avgVol = (bassVol + midVol + trebleVol) / 3;
    }
}
