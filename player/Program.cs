/*
 * Runs the scene from the command line on a frame count, a headset replay file and an optional WAV
 * file. It starts the scene, steps it that many frames and ends it. It then prints a summary read
 * back from the engine's records and the scene's fields, so a run can be checked without a headset
 * or a GPU.
 */
using System;
using System.Linq;
using UnityEngine;

/// <summary>
/// Starts the scene: builds it, runs the frames asked for, ends it and prints what it did.
/// </summary>
public static class Program {

    public static void Main(string[] args)
    {
        // With fewer than two arguments, the usage is printed and nothing is built.
        if (args.Length < 2)
        {
            Console.WriteLine("usage: player FRAMES REPLAY.txt [MUSIC.wav]");
            return;
        }
        // A count that is not a number throws here; zero or a negative count runs no frames but
        // still starts and ends the scene.
        int frames = int.Parse(args[0]);
        Scene scene = new Scene(args[1], args.Length > 2 ? args[2] : null);
        scene.Start();
        for (int i = 0; i < frames; i++)
        {
            scene.Frame();
        }
        scene.End();

        ComputeShader compute = scene.cubes.compute;
        Console.WriteLine("== after " + frames + " frames ==");
        // Buffers are left out because ComputeBuffer has no ToString of its own and would print
        // only its type name.
        Console.WriteLine("compute values: " + string.Join(", ", compute.values.Where(v => !(v.Value is ComputeBuffer)).Select(v => v.Key + "=" + v.Value)));
        Console.WriteLine("dispatch: kernel " + compute.dispatch[0] + ", " + string.Join("x", compute.dispatch.Skip(1)));
        // Each Frame clears the draw list first, so only the last frame's draws are printed.
        foreach (var draw in Graphics.draws)
        {
            Console.WriteLine("draw: " + draw.material.name + ", " + draw.topology + ", " + draw.vertexCount + " vertices");
        }
        Console.WriteLine("particle buffer filled " + ((ComputeBuffer)compute.values["outputBuffer"]).setDataCount + " times");
        foreach (Light light in GameObject.all.Select(o => o.GetComponent<Light>()).Where(l => l != null))
        {
            Console.WriteLine(light.gameObject.name + " at " + light.transform.position + ", colour " + light.color);
        }
        Console.WriteLine("controller values: left " + scene.leftCtrl.value + ", right " + scene.rightCtrl.value);
        foreach (string device in new[] { "left", "right" })
        {
            var pulses = ViveHeadset.pulses.Where(p => p.device == device).ToList();
            Console.WriteLine("haptic pulses " + device + ": " + pulses.Count + (pulses.Count > 0 ? ", last " + pulses.Last().microseconds + " us" : ""));
        }
        Console.WriteLine("reflection probe at " + scene.probe.transform.position + ", centre " + scene.probe.center);
    }
}
