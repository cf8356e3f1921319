using UnityEngine;
using System.Runtime.InteropServices;

/// <summary>
/// One recorded point of the controller trail as the shader reads it: 60 bytes, the stride of
/// TestPipe's buffer.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct PipeData {
    public Vector3 position;
    public Vector4 rotation;
    public Color color;
    public float time;
    public Vector3 speed;
}
