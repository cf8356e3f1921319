// Stands in for the Vive headset, its controllers and the VR runtime that tracks them, which are not
// on this machine: it replays their poses and buttons from a text file and keeps the haptic pulses
// sent to the controllers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

/// <summary>
/// Replays lines of "frame device x y z pitch yaw roll trigger grip menu": device hmd, left or
/// right; angles in degrees; trigger 0..1; grip and menu 0 or 1. A line holds from its frame until
/// the next line for that device; "//" and blank lines are skipped.
/// </summary>
public static class ViveHeadset
{
    public class DeviceState
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public float trigger;
        public bool grip, menu;
    }

    /// <summary>
    /// Record: each haptic pulse sent (device, microseconds, frame).
    /// </summary>
    public static readonly List<(string device, ushort microseconds, int frame)> pulses = new List<(string, ushort, int)>();
    static readonly List<(int frame, string device, DeviceState state)> lines = new List<(int, string, DeviceState)>();

    public static void Load(string path)
    {
        lines.Clear();
        pulses.Clear();
        foreach (string line in File.ReadAllLines(path))
        {
            string[] f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length == 0 || f[0].StartsWith("//"))
            {
                continue;
            }
            float F(int i) => float.Parse(f[i], CultureInfo.InvariantCulture);
            lines.Add((int.Parse(f[0]), f[1], new DeviceState
            {
                position = new Vector3(F(2), F(3), F(4)),
                rotation = Quaternion.Euler(F(5), F(6), F(7)),
                trigger = F(8),
                grip = f[9] == "1",
                menu = f[10] == "1"
            }));
        }
    }

    /// <summary>
    /// The device's state at Time.frameCount: its last line whose frame has come.
    /// </summary>
    public static DeviceState State(string device)
    {
        DeviceState state = new DeviceState();
        foreach (var line in lines)
        {
            if (line.device == device && line.frame <= Time.frameCount)
            {
                state = line.state;
            }
        }
        return state;
    }

    public static void Pulse(string device, ushort microseconds) => pulses.Add((device, microseconds, Time.frameCount));
}

/// <summary>
/// Moves its GameObject to a device's pose each frame, as the runtime moves tracked controllers.
/// </summary>
public class ViveTrackedObject : MonoBehaviour
{
    public string device;

    void Update()
    {
        ViveHeadset.DeviceState state = ViveHeadset.State(device);
        transform.position = state.position;
        transform.rotation = state.rotation;
    }
}
