/*
 * Each test runs a script through the real Scene and frame loop, then reads what it left in the
 * engine's records: values, buffers read back with GetData, draws, pulses, lights and textures.
 * Each Scene constructor clears those shared statics and resets the clock, so a test can build a
 * second scene partway through. Replays go to temporary files, music is a generated sine tone, and
 * console output is captured to check log lines.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using UnityEngine;
using Xunit;

/// <summary>
/// Each job of the scene, run through the player's own scene and frame loop.
/// </summary>
public class SceneTests
{
    // The headset at head height, the left controller far off, the right at the cloud's centre
    // with its trigger held.
    const string Still = "0 hmd 0 1.6 0 0 0 0 0 0 0\n0 left 3 1 0 0 0 0 0 0 0\n0 right 0 1.2 0 0 0 0 1 0 0\n";

    /// <summary>
    /// The settings run after Play's defaults (no userprefs, 1000 particles) but before Start, so a
    /// test can override either before the scripts start.
    /// </summary>
    static Scene Play(string replay, string wavPath = null, Action<MakeCubes> settings = null)
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, replay);
        Scene scene = new Scene(path, wavPath);
        scene.cubes.loadData = false;
        scene.cubes.cubeCount = 1000;
        settings?.Invoke(scene.cubes);
        scene.Start();
        return scene;
    }

    static void Frames(Scene scene, int count)
    {
        for (int i = 0; i < count; i++)
        {
            scene.Frame();
        }
    }

    /// <summary>
    /// GetData copies out the elements of the buffer's last SetData, so count must not exceed what
    /// was last set.
    /// </summary>
    static T[] Read<T>(object buffer, int count)
    {
        T[] data = new T[count];
        ((ComputeBuffer)buffer).GetData(data);
        return data;
    }

    /// <summary>
    /// A two-second mono sine at 48000 Hz matches AudioSettings.outputSampleRate, so the spectrum
    /// steps through the clip one sample at a time, and each of the 512 bins spans 46.875 Hz.
    /// </summary>
    static string Tone(float frequency)
    {
        string path = Path.GetTempFileName();
        WaveFileWriter.CreateWaveFile16(path, new SignalGenerator(48000, 1) { Frequency = frequency }.Take(TimeSpan.FromSeconds(2)));
        return path;
    }

    /// <summary>
    /// Console output goes to a StringWriter and is put back in finally, even when the action
    /// throws.
    /// </summary>
    static string Output(Action action)
    {
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    [Fact]
    public void BufferStructsHaveTheStridesOfTheirBuffers()
    {
        // CubeData is three Vector3s (36 bytes), a Color (16) and a float (4), which makes 56.
        // PipeData is two Vector3s (24), a Vector4 and a Color (32) and a float (4), which makes
        // 60.
        Assert.Equal(56, Marshal.SizeOf<CubeData>());
        Assert.Equal(60, Marshal.SizeOf<PipeData>());
    }

    [Fact]
    public void ViveInputReadsButtonsPosesAndSendsVibrations()
    {
        Scene scene = Play("0 right 0 1 0 0 90 90 0 0 0\n2 right 0.09 1 0 0 90 90 0 1 0\n4 right 0.09 1 0 0 90 90 0 0 0\n");
        // Frame raises frameCount before Update, so frames 1 to 4 read the lines of frames 0, 2, 2
        // and 4: grip up, newly held, still held, released.
        var states = Enumerable.Range(0, 4).Select(i => { scene.Frame(); return ViveInput.Right.Buttons.Grip; }).ToArray();
        Assert.Equal(new[] { ButtonState.None, ButtonState.PressDown, ButtonState.Pressed, ButtonState.None }, states);

        scene = Play("0 right 0 1 0 0 90 90 0 0 0\n2 right 0.09 1 0 0 90 90 0 0 0\n");
        Frames(scene, 1);
        // The first read has no earlier position, so the velocity is zero; the next read moves
        // 0.09 in one frame of 1 / frameRate seconds.
        Assert.Equal(0, Vector3.Magnitude(ViveInput.Right.Velocity));
        Frames(scene, 1);
        Assert.Equal(0.09f * StaticFPS.frameRate, ViveInput.Right.Velocity.x, 3);
        // Euler(0, 90, 90) turns forward (0,0,1) by the yaw onto +x. It turns up first by the roll
        // onto -x, then by the yaw onto +z.
        Assert.Equal(1, ViveInput.Right.Forward.x, 3);
        Assert.Equal(1, ViveInput.Right.Up.z, 3);

        ViveInput.SendVibrationLeft(1000);
        // Two frames have run, so the pulse carries frame 2.
        Assert.Equal(("left", (ushort)1000, 2), ViveHeadset.pulses.Last());
    }

    [Fact]
    public void AudioDataSplitsTheMusicsSpectrum()
    {
        Scene scene = Play(Still, Tone(60));
        Frames(scene, 1);
        // A 60 Hz tone lands in the bins at 46.875 and 93.75 Hz, both below 250 Hz, so nearly all
        // of it counts as bass.
        Assert.True(scene.audio.bassVol > 0.5f && scene.audio.bassVol > 10 * scene.audio.trebleVol);
        Assert.Equal((scene.audio.bassVol + scene.audio.midVol + scene.audio.trebleVol) / 3, scene.audio.avgVol, 5);

        scene = Play(Still);
        Frames(scene, 1);
        // With no clip, the music never plays, the spectrum is that of silence, and every volume
        // is zero.
        Assert.Equal(new float[4], new[] { scene.audio.bassVol, scene.audio.midVol, scene.audio.trebleVol, scene.audio.avgVol });
    }

    [Fact]
    public void LoadDataReadsUserPrefsByItsRules()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        string dataPath = Application.dataPath;
        // userprefs.txt is read from the folder above dataPath, so pointing dataPath at Data
        // inside a fresh folder decides which file is found.
        Application.dataPath = Path.Combine(folder, "Data");
        try
        {
            Scene scene = null;
            string log = Output(() => scene = Play(Still, null, cubes => { cubes.loadData = true; }));
            // With no file yet, loading logs the exception and keeps Play's 1000 particles.
            Assert.Contains("Encountered exception", log);
            Assert.Equal(1000, scene.cubes.cubeCount);

            File.WriteAllText(Path.Combine(folder, "userprefs.txt"),
                "// settings\n\nCUBECOUNT:2000\ncontrollerForce:500\nmaxVelocity:fast\nrenderStyle:sparkles\nantialiasing:3\nlightCount:5\ncpuCubeCount:3\n");
            log = Output(() => { scene = Play(Still, null, cubes => { cubes.loadData = true; cubes.mat = cubes.materialOptions[2]; }); Frames(scene, 1); });
            // The expected values from the file are these: the upper-case key still gives 2000
            // particles, lightCount 5 becomes 3, controllerForce 500 becomes 200, and the
            // unparsable maxVelocity keeps 8 and logs a failure. The sparkles style falls back to
            // the first material over the preset third one, and antialiasing 3 becomes 4.
            Assert.Equal(3, scene.cubes.lightCount);
            Assert.Equal(2000, ((ComputeBuffer)scene.cubes.compute.values["outputBuffer"]).count);
            Assert.Equal(200, scene.cubes.controllerForce);
            Assert.Equal(8, scene.cubes.maxVelocity);
            Assert.Contains("Failed setting maxVelocity", log);
            Assert.Same(scene.cubes.materialOptions[0], scene.cubes.mat);
            Assert.Equal(4, QualitySettings.antiAliasing);
            Assert.Contains("Successfully read userprefs.txt", log);
        }
        finally
        {
            // dataPath is static, so it is restored for the tests that follow.
            Application.dataPath = dataPath;
        }
    }

    [Fact]
    public void StartSpawnsTheCloudInItsSphere()
    {
        Scene scene = Play(Still);
        object buffer = scene.cubes.compute.values["outputBuffer"];
        // The material draws the very buffer that the compute shader is given.
        Assert.Same(buffer, scene.cubes.mat.values["bufferPoints"]);
        CubeData[] cubes = Read<CubeData>(buffer, 1000);
        // Still holds the right controller at (0, 1.2, 0), and every particle must spawn within
        // 0.5 of it.
        Assert.All(cubes, cube => Assert.True(Vector3.Magnitude(cube.position - new Vector3(0, 1.2f, 0)) <= 0.5f));
        Assert.All(cubes, cube => Assert.InRange(cube.mass, scene.cubes.minCharge, scene.cubes.maxCharge));
    }

    [Fact]
    public void FrameFeedsTheComputeShaderAndDraws()
    {
        Scene scene = Play("0 right 0 1.2 0 0 0 0 0.5 0 0\n3 right 0 1.2 0 0 0 0 0.5 1 0\n");
        Frames(scene, 1);
        ComputeShader compute = scene.cubes.compute;
        // The right trigger is held at 0.5 from frame 0. At frame 3 the grip also goes down, which
        // must turn the right mass from 25 to -2.5 and the controller value from 0.5 to 0.25.
        Assert.Equal(25f, compute.values["controllerMassR"]);
        Assert.Equal(0.5f, scene.rightCtrl.value);
        Assert.Equal(1 - 0.005f, compute.values["dampening"]);
        Assert.Equal(new[] { 0, 20, 20, 20 }, compute.dispatch);
        Assert.Equal((scene.cubes.mat, MeshTopology.Points, 1000), Graphics.draws[0]);
        // Draws are cleared each frame, so index 0 is this frame's 1000 GPU points and index 1 the
        // 500 CPU points.
        Assert.Equal((scene.cubes.cpuMat, MeshTopology.Points, 500), Graphics.draws[1]);

        Frames(scene, 3);
        Assert.Equal(-2.5f, (float)compute.values["controllerMassR"], 4);
        Assert.Equal(0.25f, scene.rightCtrl.value);
        // The replay has no left line, so the left device keeps a default state with trigger 0.
        Assert.Equal(0f, scene.leftCtrl.value);

        scene = Play(Still, null, cubes => { cubes.cubeCount = 100; });
        Frames(scene, 1);
        // The CPU cloud stays at 500 points even when the GPU count drops to 100.
        Assert.Equal((scene.cubes.cpuMat, MeshTopology.Points, 500), Graphics.draws[1]);
    }

    [Fact]
    public void CpuParticlesGatherAtTheTriggeredController()
    {
        Scene scene = Play(Still, Tone(60), cubes => { cubes.maxVelocity = 0.5f; });
        Frames(scene, 1);
        Vector3 controller = new Vector3(0, 1.2f, 0);
        float Spread() => Read<CubeData>(scene.cubes.cpuMat.values["bufferPoints"], 500).Average(c => Vector3.Magnitude(c.position - controller));
        float before = Spread();
        Frames(scene, 90);
        Assert.True(Spread() < before / 2);

        CubeData[] cubes = Read<CubeData>(scene.cubes.cpuMat.values["bufferPoints"], 500);
        // The bound is maxVelocity after one step of dampening, plus a small float tolerance.
        Assert.All(cubes, cube => Assert.True(Vector3.Magnitude(cube.velocity) <= 0.5f * (1 - 0.005f) + 1e-4f));
        Light[] lights = GameObject.all.Select(o => o.GetComponent<Light>()).Where(l => l != null).ToArray();
        Assert.Equal(5, lights.Length);
        Assert.All(lights, light => Assert.Contains(cubes, cube => Vector3.Magnitude(cube.position - light.transform.position) == 0));
    }

    [Fact]
    public void ParticlesNearAControllerMakeItVibrate()
    {
        Scene scene = Play(Still, null, cubes => { cubes.hapticProximity = 0.2f; });
        Frames(scene, 1);
        Vector3 controller = new Vector3(0, 1.2f, 0);
        int near = Read<CubeData>(scene.cubes.cpuMat.values["bufferPoints"], 500).Count(c => Vector3.Magnitude(c.position - controller) < 0.2f);
        Frames(scene, 1);
        // The pulse is near * 0.01 of the 0..3999 scale, cut to a whole ushort: 10 near particles
        // give 399.9 and a pulse of 399. Lerp clamps, so 100 or more give 3999.
        Assert.InRange(ViveHeadset.pulses.Single().microseconds, Mathf.Lerp(0, 3999, near * 0.01f) - 1, Mathf.Lerp(0, 3999, near * 0.01f));
        Assert.Equal("right", ViveHeadset.pulses.Single().device);
    }

    [Fact]
    public void MenuPressPutsTheCloudBack()
    {
        Scene scene = Play(Still + "3 left 3 1 0 0 0 0 0 0 1\n");
        ComputeBuffer buffer = (ComputeBuffer)scene.cubes.compute.values["outputBuffer"];
        CubeData[] spawn = Read<CubeData>(buffer, 1000);
        Frames(scene, 2);
        buffer.SetData(new CubeData[1000]);
        Frames(scene, 1);
        // SetData ran once at Start and once for the test's zeroing. The third call comes from the
        // left menu press read in frame 3, which must restore the spawn data exactly.
        Assert.Equal(3, buffer.setDataCount);
        Assert.Equal(spawn, Read<CubeData>(buffer, 1000));
    }

    [Fact]
    public void EndReleasesTheBuffers()
    {
        Scene scene = Play(Still);
        Frames(scene, 1);
        scene.End();
        Assert.True(((ComputeBuffer)scene.cubes.compute.values["outputBuffer"]).released);
        Assert.True(((ComputeBuffer)scene.cubes.cpuMat.values["bufferPoints"]).released);
        Assert.True(((ComputeBuffer)scene.pipe.mat.values["bufferPoints"]).released);
    }

    [Fact]
    public void TrailRecordsTheRightControllersPath()
    {
        Scene scene = Play("0 right 0 1 0 0 0 0 0 0 0\n2 right 0.1 1 0 0 0 0 0 0 0\n3 right 0.2 1 0 0 0 0 0 0 0\n");
        Frames(scene, 3);
        Assert.Equal((scene.pipe.mat, MeshTopology.Lines, 5), Graphics.draws.Last());
        float[] xs = Read<PipeData>(scene.pipe.mat.values["bufferPoints"], 5).Select(p => p.position.x).ToArray();
        // The right controller is at x 0, 0.1 and 0.2 in frames 1 to 3. The trail holds the first
        // point once and each later point twice, five vertices in all.
        Assert.Equal(new[] { 0f, 0.1f, 0.1f, 0.2f, 0.2f }, xs);
    }

    [Fact]
    public void ProbeSitsAtTheHeadsetWithItsBoxFixed()
    {
        Scene scene = Play("0 hmd 0.5 1.6 -0.3 0 0 0 0 0 0\n");
        Frames(scene, 1);
        Assert.Equal((0.5f, 1.6f, -0.3f), (scene.probe.transform.position.x, scene.probe.transform.position.y, scene.probe.transform.position.z));
        // The centre is the box's place relative to the probe. Adding the two gives (0, 2.5, 0)
        // here, as it does in the player's run with the headset at (0, 1.6, 0).
        Assert.Equal((-0.5f, 0.9f, 0.3f), (scene.probe.center.x, scene.probe.center.y, scene.probe.center.z));
    }

    [Fact]
    public void RunComputeShaderBuildsItsOutputTexture()
    {
        Play(Still);
        RenderTexture texture = RenderTexture.created.Single();
        // Start must create exactly one texture: 256 by 256, with random write enabled.
        Assert.Equal((256, 256, true), (texture.width, texture.height, texture.enableRandomWrite));
    }

    [Fact]
    public void PlayerRunsTheReplayAndPrintsTheSummary()
    {
        // The replay path is relative, so controllers.txt must be in the working directory of the
        // test run.
        string log = Output(() => Program.Main(new[] { "3", "controllers.txt" }));
        Assert.Contains("== after 3 frames ==", log);
        Assert.Contains("dispatch: kernel 0, 20x20x20", log);
        Assert.Contains("draw: CpuPoints, Points, 500 vertices", log);
        Assert.Contains("reflection probe at (0.00, 1.60, 0.00), centre (0.00, 0.90, 0.00)", log);
    }
}
