// Stands in for the Unity engine, which is not on this machine: GPU work is recorded, not run (no
// GPU here; the compute shader and the materials are engine assets). The player and the tests read
// the records back.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum MeshTopology { Lines, Points }

    public class ComputeBuffer : IDisposable
    {
        public int count;
        /// <summary>
        /// Records: how often SetData was called, and whether the buffer was released.
        /// </summary>
        public int setDataCount;
        public bool released;
        Array data;

        public ComputeBuffer(int count, int stride) { this.count = count; }

        /// <summary>
        /// More elements than the buffer holds throw, as in Unity.
        /// </summary>
        public void SetData(Array data)
        {
            if (data.Length > count)
            {
                throw new ArgumentException("SetData(): " + data.Length + " elements is out of bounds; buffer has " + count + " elements");
            }
            this.data = (Array)data.Clone();
            setDataCount++;
        }

        public void GetData(Array data) => Array.Copy(this.data, data, data.Length);

        public void Release() => released = true;

        public void Dispose() => Release();
    }

    public class ComputeShader
    {
        /// <summary>
        /// Records: each value and buffer set, by name, and the last dispatch (kernel, x, y, z).
        /// </summary>
        public readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public int[] dispatch;
        readonly string[] kernels;

        public ComputeShader(params string[] kernels) { this.kernels = kernels; }

        public int FindKernel(string name)
        {
            int kernel = Array.IndexOf(kernels, name);
            if (kernel < 0)
            {
                throw new ArgumentException("Kernel " + name + " not found");
            }
            return kernel;
        }

        public void SetFloat(string name, float value) => values[name] = value;
        public void SetInt(string name, int value) => values[name] = value;
        public void SetVector(string name, Vector4 value) => values[name] = value;
        public void SetBuffer(int kernel, string name, ComputeBuffer buffer) => values[name] = buffer;

        public void Dispatch(int kernel, int x, int y, int z) => dispatch = new[] { kernel, x, y, z };
    }

    public class Material
    {
        public string name;
        /// <summary>
        /// Record: each value and buffer set, by name.
        /// </summary>
        public readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Material(string name) { this.name = name; }

        public void SetFloat(string name, float value) => values[name] = value;
        public void SetBuffer(string name, ComputeBuffer buffer) => values[name] = buffer;

        public bool SetPass(int pass)
        {
            Graphics.passed = this;
            return true;
        }
    }

    public static class Graphics
    {
        internal static Material passed;

        /// <summary>
        /// Record: each draw, with the material last passed, until the player clears it.
        /// </summary>
        public static readonly List<(Material material, MeshTopology topology, int vertexCount)> draws =
            new List<(Material, MeshTopology, int)>();

        public static void DrawProcedural(MeshTopology topology, int vertexCount) => draws.Add((passed, topology, vertexCount));
    }

    public class RenderTexture
    {
        /// <summary>
        /// Record: each texture created, until the player clears it.
        /// </summary>
        public static readonly List<RenderTexture> created = new List<RenderTexture>();
        public int width, height, depth;
        public bool enableRandomWrite;

        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; this.depth = depth; }

        public bool Create()
        {
            created.Add(this);
            return true;
        }
    }
}
