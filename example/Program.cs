// The host's part that Unity's player does: builds in code the objects that the scene file would
// hold, and runs the player loop, one frame per line of standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Wires the camera, terrain, water and help-text objects and their scripts, then lets Main drive
/// them. Start is sent once, and each input line becomes one Frame that loads the parsed keys,
/// mouse and wheel into the static Input and then sends Update to the camera and the terrain. After
/// each frame Main prints the camera transform, the cursor floats on the terrain's first material,
/// whether the help text is active, and the compute dispatches recorded that frame, then clears
/// them. The loop ends at the end of input or once Application.quitting fires.
/// </summary>
public class Scene
{
    public GameObject m_Camera = new GameObject();
    public GameObject m_Terrain = new GameObject();
    public GameObject m_Water = new GameObject();
    public GameObject m_HelpText = new GameObject();
    public TextureUpdate m_TextureUpdate;
    /// <summary>
    /// Starts at the centre of the 1024 by 768 screen that the constructor sets.
    /// </summary>
    Vector3 m_Mouse = new Vector3(512, 384, 0);

    public Scene()
    {
        Screen.width = 1024;
        Screen.height = 768;

        m_Camera.AddComponent<Camera>();
        m_Camera.AddComponent<CameraMove>();
        m_Camera.transform.position = new Vector3(0, 8, -8);
        m_Camera.transform.localEulerAngles = new Vector3(45, 0, 0);

        m_Terrain.AddComponent<MeshRenderer>().materials = new[] { new Material() };
        m_Water.AddComponent<MeshRenderer>().materials = new[] { new Material() };

        m_TextureUpdate = m_Terrain.AddComponent<TextureUpdate>();
        m_TextureUpdate.m_Camera = m_Camera.GetComponent<Camera>();
        m_TextureUpdate.m_Water = m_Water;
        m_TextureUpdate.m_HelpText = m_HelpText;
        // Each file is read from an Assets folder beside the executable while the scene is built,
        // so a missing file stops the program here, before Start.
        m_TextureUpdate._compute_shader = LoadComputeShader("Particle.compute");
        m_TextureUpdate._compute_shader_flow = LoadComputeShader("Flow.compute");
        m_TextureUpdate._compute_shader_AddTextureHeight = LoadComputeShader("AddTextureHeight.compute");
    }

    static ComputeShader LoadComputeShader(string file)
    {
        return new ComputeShader(Path.Combine(AppContext.BaseDirectory, "Assets", file));
    }

    public void Start()
    {
        // The camera runs before the terrain, here and in Frame; swapping them changes which one
        // sees the other's changes from the same frame.
        m_Camera.SendMessage("Start");
        m_Terrain.SendMessage("Start");
    }

    // A line's tokens: KeyCode names held, mouse=X,Y (kept until changed), wheel=D.
    public void Frame(string line)
    {
        var held = new List<KeyCode>();
        float wheel = 0;
        foreach (var token in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (token.StartsWith("mouse="))
            {
                var xy = token.Substring(6).Split(',');
                m_Mouse = new Vector3(float.Parse(xy[0], CultureInfo.InvariantCulture), float.Parse(xy[1], CultureInfo.InvariantCulture), 0);
            }
            else if (token.StartsWith("wheel="))
            {
                wheel = float.Parse(token.Substring(6), CultureInfo.InvariantCulture);
            }
            else
            {
                // Names must match KeyCode members exactly, case included; any other token makes
                // Enum.Parse throw and ends the program.
                held.Add(Enum.Parse<KeyCode>(token));
            }
        }
        // Input is set before Update is sent, and SetFrame keeps the previous line's keys, so a
        // key listed on two lines in a row counts as pressed down only on the first.
        Input.SetFrame(held, m_Mouse, wheel);
        m_Camera.SendMessage("Update");
        m_Terrain.SendMessage("Update");
    }
}

static class Program
{
    static void Main()
    {
        // Vector3.ToString and the interpolated floats use the current culture, so this keeps a
        // dot as the decimal mark on any locale.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        bool quit = false;
        Application.quitting += () => quit = true;

        var scene = new Scene();
        scene.Start();
        var camera = scene.m_Camera.transform;
        var material = scene.m_Terrain.GetComponent<MeshRenderer>().materials[0];
        string line;
        // quit is tested before the next read, so the frame that calls Application.Quit is still
        // printed, and then the loop stops.
        for (int frame = 1; !quit && (line = Console.ReadLine()) != null; frame++)
        {
            scene.Frame(line);
            Console.WriteLine($"frame {frame}: camera {camera.position} angles {camera.localEulerAngles}" +
                $", cursor ({material.GetFloat("_CursorX"):F3}, {material.GetFloat("_CursorZ"):F3}) radius {material.GetFloat("_CursorRadius"):F3}" +
                $", help {(scene.m_HelpText.active ? "shown" : "hidden")}");
            foreach (var d in ComputeShader.dispatched)
            {
                Console.WriteLine($"  {d.file} {d.kernel} ({d.x}, {d.y}, {d.z}) " + string.Join(" ", d.floats.Select(f => $"{f.Key}={f.Value:G4}")));
            }
            ComputeShader.dispatched.Clear();
        }
        if (quit)
        {
            Console.WriteLine("quit");
        }
    }
}
