using UnityEngine;
using System.Runtime.InteropServices;

/// <summary>
/// One particle as the shader reads it: 56 bytes, the stride of MakeCubes' buffers.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct CubeData {
    public Vector3 position;
    public Vector3 velocity;
    public Vector3 scale;
    public Color color;
    public float mass;
}
