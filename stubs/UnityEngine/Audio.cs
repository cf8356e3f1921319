// Stands in for the Unity engine, which is not on this machine: audio clips and sources, with the
// spectrum of what plays computed for real through FftSharp.
using System;

namespace UnityEngine
{
    public enum FFTWindow { Blackman }

    public static class AudioSettings
    {
        public static int outputSampleRate = 48000;
    }

    public class AudioClip
    {
        public int channels, frequency;
        internal float[] samples;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { samples = new float[lengthSamples * channels], channels = channels, frequency = frequency };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, samples, offsetSamples * channels, data.Length);
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        float playTime = -1;

        public void Play() => playTime = Time.time;

        /// <summary>
        /// The magnitude spectrum, 0 Hz to half the output rate, of the clip's samples from the play
        /// position (Time.time since Play) on; zeros when nothing plays.
        /// </summary>
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window)
        {
            double[] wave = new double[samples.Length * 2];
            if (clip != null && playTime >= 0)
            {
                double start = (Time.time - playTime) * clip.frequency;
                for (int i = 0; i < wave.Length; i++)
                {
                    long frame = (long)(start + (double)i * clip.frequency / AudioSettings.outputSampleRate);
                    if (frame * clip.channels < clip.samples.Length)
                    {
                        wave[i] = clip.samples[frame * clip.channels + channel];
                    }
                }
            }
            ((FftSharp.IWindow)Activator.CreateInstance(Type.GetType("FftSharp.Windows." + window + ", FftSharp"))).ApplyInPlace(wave);
            double[] magnitude = FftSharp.FFT.Magnitude(FftSharp.FFT.Forward(wave));
            for (int i = 0; i < samples.Length; i++)
            {
                samples[i] = (float)magnitude[i];
            }
        }
    }
}
