// Stand-in for Unity's compute shaders: the GPU is not rebuilt, so Dispatch runs nothing and only
// records what it was asked to run. Only the members the scripts, the host and the tests call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public class ComputeShader
    {
        public struct Dispatched
        {
            public string file, kernel;
            public int x, y, z;
            public Dictionary<string, float> floats;
        }
        // Every Dispatch so far, for the host to print and the tests to read; they clear it.
        public static readonly List<Dispatched> dispatched = new List<Dispatched>();

        readonly string m_File;
        readonly List<string> m_Kernels = new List<string>();
        readonly Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        readonly Dictionary<string, object> m_Bindings = new Dictionary<string, object>();

        public ComputeShader(string path)
        {
            m_File = Path.GetFileName(path);
            foreach (Match m in Regex.Matches(File.ReadAllText(path), @"^#pragma kernel (\w+)", RegexOptions.Multiline))
            {
                m_Kernels.Add(m.Groups[1].Value);
            }
        }

        public int FindKernel(string name)
        {
            int idx = m_Kernels.IndexOf(name);
            if (idx < 0)
            {
                throw new ArgumentException($"Kernel '{name}' not found in {m_File}");
            }
            return idx;
        }

        public void SetBuffer(int kernelIndex, string name, ComputeBuffer buffer) { m_Bindings[m_Kernels[kernelIndex] + "." + name] = buffer; }
        public void SetTexture(int kernelIndex, string name, Texture texture) { m_Bindings[m_Kernels[kernelIndex] + "." + name] = texture; }
        public void SetVector(string name, Vector2 value) { m_Bindings[name] = value; }
        public void SetFloat(string name, float value) { m_Floats[name] = value; }

        public void Dispatch(int kernelIndex, int x, int y, int z)
        {
            dispatched.Add(new Dispatched { file = m_File, kernel = m_Kernels[kernelIndex], x = x, y = y, z = z, floats = new Dictionary<string, float>(m_Floats) });
        }
    }

    public class ComputeBuffer
    {
        Array m_Data;
        public ComputeBuffer(int count, int stride) { }
        public void SetData(Array data) { m_Data = (Array)data.Clone(); }
        public void GetData(Array data) { Array.Copy(m_Data, data, data.Length); }
    }
}
