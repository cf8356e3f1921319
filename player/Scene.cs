using UnityEngine;
using NAudio.Wave;

/// <summary>
/// Does the engine's part: creates the objects that the Unity scene would hold, sets their fields
/// as the scene's inspector would, and runs their messages in Unity's order.
/// </summary>
public class Scene {

    public Controller leftCtrl, rightCtrl;
    public AudioSource music;
    public AudioData audio;
    public MakeCubes cubes;
    public TestPipe pipe;
    public ReflectionProbe probe;

    /// <summary>
    /// Builds the scene on the headset replay file, with the WAV file as its music if one is given.
    /// </summary>
    public Scene(string replayPath, string wavPath = null)
    {
        GameObject.all.Clear();
        Graphics.draws.Clear();
        RenderTexture.created.Clear();
        Time.time = 0;
        Time.frameCount = 0;
        ViveHeadset.Load(replayPath);

        new GameObject("ViveInput").AddComponent<ViveInput>();
        leftCtrl = TrackedController("left");
        rightCtrl = TrackedController("right");

        GameObject musicObject = new GameObject("Music");
        music = musicObject.AddComponent<AudioSource>();
        if (wavPath != null)
        {
            music.clip = ReadWav(wavPath);
        }
        audio = musicObject.AddComponent<AudioData>();

        cubes = new GameObject("Cubes").AddComponent<MakeCubes>();
        cubes.compute = new ComputeShader("CSMain");
        cubes.materialOptions = new[] { new Material("Points"), new Material("Lines"), new Material("Quads"), new Material("Cubes") };
        cubes.mat = cubes.materialOptions[0];
        cubes.cpuMat = new Material("CpuPoints");
        cubes.doCpuCubes = true;
        cubes.audio = audio;
        cubes.leftSpawner = leftCtrl.transform;
        cubes.rightSpawner = rightCtrl.transform;
        cubes.leftCtrl = leftCtrl;
        cubes.rightCtrl = rightCtrl;

        pipe = new GameObject("Pipe").AddComponent<TestPipe>();
        pipe.mat = new Material("Pipe");

        GameObject probeObject = new GameObject("ReflectionProbe");
        probe = probeObject.AddComponent<ReflectionProbe>();
        probeObject.AddComponent<ReflectionProbeFollow>();

        new GameObject("Compute").AddComponent<RunComputeShader>().shader = new ComputeShader("CSMain");
        new GameObject("StaticFPS").AddComponent<StaticFPS>();
    }

    Controller TrackedController(string device)
    {
        GameObject controller = new GameObject("Controller (" + device + ")");
        controller.AddComponent<ViveTrackedObject>().device = device;
        return controller.AddComponent<Controller>();
    }

    static AudioClip ReadWav(string path)
    {
        using (WaveFileReader reader = new WaveFileReader(path))
        {
            int channels = reader.WaveFormat.Channels;
            int frames = (int)(reader.Length / reader.WaveFormat.BlockAlign);
            float[] samples = new float[frames * channels];
            reader.ToSampleProvider().Read(samples);
            AudioClip clip = AudioClip.Create(path, frames, channels, reader.WaveFormat.SampleRate, false);
            clip.SetData(samples, 0);
            return clip;
        }
    }

    /// <summary>
    /// The music plays on awake, then Start of every component runs before the first frame.
    /// </summary>
    public void Start()
    {
        if (music.clip != null)
        {
            music.Play();
        }
        Send("Start");
    }

    /// <summary>
    /// One frame at StaticFPS.frameRate: Update of each component in scene order, then OnRenderObject.
    /// </summary>
    public void Frame()
    {
        Time.frameCount++;
        Time.deltaTime = 1 / StaticFPS.frameRate;
        Time.time += Time.deltaTime;
        Graphics.draws.Clear();
        Send("Update");
        Send("OnRenderObject");
    }

    public void End()
    {
        Send("OnDestroy");
    }

    // By index, since components may make objects while they run (MakeCubes' lights).
    void Send(string message)
    {
        for (int i = 0; i < GameObject.all.Count; i++)
        {
            GameObject.all[i].SendMessage(message);
        }
    }
}
