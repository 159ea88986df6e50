/*
 * Drives the example's scene one frame at a time from input lines and checks both its state and
 * the compute dispatches recorded in the static ComputeShader.dispatched list. The constructor
 * starts the scene, and Frame then clears the list, runs one frame and returns only that frame's
 * dispatches. Parallel runs are switched off because that list, and events such as
 * Application.quitting, are static and shared by every test instance.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// One test a job, on the example's scene, driven frame by frame as the example drives it.
public class JobTests
{
    readonly Scene m_Scene = new Scene();
    TextureUpdate Terrain => m_Scene.m_TextureUpdate;

    public JobTests()
    {
        Input.SetFrame(new KeyCode[0], new Vector3(0, 0, 0), 0);
        m_Scene.Start();
        // Drops the dispatches made by Start, so the shared list holds nothing from setup.
        ComputeShader.dispatched.Clear();
    }

    /// <summary>
    /// Returns the dispatches of this one frame, filtered by shader file name when file is given;
    /// the stub stores only the file name, without its directory.
    /// </summary>
    ComputeShader.Dispatched[] Frame(string line, string file = null)
    {
        ComputeShader.dispatched.Clear();
        m_Scene.Frame(line);
        return ComputeShader.dispatched.Where(d => file == null || d.file == file).ToArray();
    }

    /// <summary>
    /// Copies the render texture into a float Texture2D through RenderTexture.active and returns
    /// its pixels row by row, indexed y * width + x, leaving rt as the active target.
    /// </summary>
    static Color[] Read(RenderTexture rt)
    {
        var texture = new Texture2D(rt.width, rt.height, TextureFormat.RGBAFloat, false);
        RenderTexture.active = rt;
        texture.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
        return texture.GetPixels();
    }

    /// <summary>
    /// Expects a 512 by 512 slope: at column 7 the height r is 1.5 at y = 0, 1.0 at y = 256 and
    /// about 0.502 at y = 511; g is 0 everywhere.
    /// </summary>
    static void AssertStartingSlope(Color[] pixels)
    {
        for (int y = 0; y < 512; y++)
        {
            Assert.Equal(0.5f + (1 - (y - 256) / 256f) * 0.5f, pixels[y * 512 + 7].r, 5);
            Assert.Equal(0f, pixels[y * 512 + 7].g);
        }
        Assert.All(pixels, c => Assert.Equal(0f, c.g));
    }

    static void AssertDefaultSources(ComputeShader.Dispatched[] sources)
    {
        // Nine default sources in dispatch order; repeated positions must appear as many times as
        // listed, because the sequences are compared element by element.
        var expected = new[] { (0.195f, 0.1f), (0.345f, 0.15f), (0.345f, 0.15f), (0.5f, 0.1f), (0.5f, 0.1f), (0.5f, 0.1f), (0.655f, 0.15f), (0.655f, 0.15f), (0.805f, 0.1f) };
        Assert.Equal(expected, sources.Select(d => (d.floats["u"], d.floats["v"])));
        Assert.All(sources, d => Assert.Equal(0.003f, d.floats["add_water"]));
    }

    [Fact]
    public void KeysMoveAndMouseTurnsTheCamera()
    {
        var camera = m_Scene.m_Camera.transform;
        var move = m_Scene.m_Camera.GetComponent<CameraMove>();
        var start = camera.position;

        // Speed follows 0.075 on the first W frame, then 0.075 * 0.9 + 0.075 = 0.1425; after those
        // two frames the camera has moved 0.2175 along (0, -0.70711, 0.70711).
        Frame("W");
        Assert.Equal(0.075f, move.m_CameraSpeed_now, 5);
        Frame("W");
        Assert.Equal(0.1425f, move.m_CameraSpeed_now, 5);
        var moved = camera.position - start;
        Assert.Equal(0.2175f * -0.70711f, moved.y, 4);
        Assert.Equal(0.2175f * 0.70711f, moved.z, 4);

        // With no key the speed decays to 0.1425 * 0.9 = 0.12825, yet the position stays where the
        // two W frames left it.
        Frame("");
        Assert.Equal(0.12825f, move.m_CameraSpeed_now, 5);
        Assert.Equal(start.z + 0.2175f * 0.70711f, camera.position.z, 4);

        Frame("Space mouse=522,364");
        Assert.Equal(47f, camera.localEulerAngles.x, 4);
        Assert.Equal(1f, camera.localEulerAngles.y, 4);
    }

    [Fact]
    public void StartBuildsTheSlopeParticlesSourcesAndMaterials()
    {
        AssertStartingSlope(Read(Terrain.m_RenderTexture));
        Assert.Equal(65536, Terrain.m_Particles.Length);
        // 65,536 particles form a 256 by 256 grid; index 256 * 100 + 30 lies near (30/256,
        // 100/256).
        var p = Terrain.m_Particles[256 * 100 + 30];
        Assert.Equal(256 * 100 + 30, p.m_Idx);
        Assert.InRange(p.m_Pos.x, 30 / 256f - 0.05f, 30 / 256f + 0.05f);
        Assert.InRange(p.m_Pos.y, 100 / 256f - 0.05f, 100 / 256f + 0.05f);
        Assert.InRange(p.m_Age, 0, 60);
        foreach (var water in new[] { m_Scene.m_Terrain, m_Scene.m_Water })
        {
            var material = water.GetComponent<MeshRenderer>().materials[0];
            Assert.Same(Terrain.m_RenderTexture, material.GetTexture("_MainTex"));
            Assert.Same(Terrain.m_RenderVelocityTexture, material.GetTexture("_VelocityTex"));
        }

        // The first frame after Start dispatches one height job for each default source.
        AssertDefaultSources(Frame("", "AddTextureHeight.compute"));
    }

    [Fact]
    public void CursorFollowsTheMouseTurnedByTheCamera()
    {
        // The cursor values are read after a second, empty frame with the camera turned to pitch
        // 45 and yaw 90.
        m_Scene.m_Camera.transform.localEulerAngles = new Vector3(45, 90, 0);
        Frame("mouse=1024,384 wheel=1");
        Frame("");
        foreach (var obj in new[] { m_Scene.m_Terrain, m_Scene.m_Water })
        {
            var material = obj.GetComponent<MeshRenderer>().materials[0];
            Assert.Equal(0.5f, material.GetFloat("_CursorX"), 4);
            Assert.Equal(0.1f, material.GetFloat("_CursorZ"), 4);
            Assert.Equal(0.1f, material.GetFloat("_CursorRadius"), 5);
        }
    }

    [Fact]
    public void MouseButtonsRaiseLowerAndPourAtTheCursor()
    {
        foreach (var (button, radius, height, water) in new[] { ("Mouse0", 0.05f, 0.00125f, 0f), ("Mouse1", 0.05f, -0.00125f, 0f), ("Mouse2", 0.015f, 0f, 0.01f) })
        {
            // The brush is the first height dispatch of the frame, ahead of the sources: Mouse0
            // raises, Mouse1 lowers and Mouse2 pours water with a smaller radius.
            var brush = Frame("mouse=300,200 " + button, "AddTextureHeight.compute")[0].floats;
            Assert.Equal(Terrain.cx, brush["u"]);
            Assert.Equal(radius, brush["radius"], 6);
            Assert.Equal(height, brush["add_height"], 6);
            Assert.Equal(water, brush["add_water"], 6);
        }
    }

    [Fact]
    public void Key1AddsASourceAtTheCursorAndKey2RemovesAll()
    {
        var sources = Frame("mouse=300,200 Alpha1", "AddTextureHeight.compute");
        Assert.Equal(10, sources.Length);
        var material = m_Scene.m_Terrain.GetComponent<MeshRenderer>().materials[0];
        Assert.Equal(material.GetFloat("_CursorX"), sources[9].floats["u"]);
        Assert.Equal(material.GetFloat("_CursorZ"), sources[9].floats["v"]);
        // Held on: added once only.
        Assert.Equal(10, Frame("Alpha1", "AddTextureHeight.compute").Length);

        // The next empty frame shows that the sources stay removed.
        Assert.Empty(Frame("Alpha2", "AddTextureHeight.compute"));
        Assert.Empty(Frame("", "AddTextureHeight.compute"));
    }

    [Fact]
    public void FlowKernelsRunInOrderSwapSpeedBuffersAndEvaporate()
    {
        var before = Terrain.m_RenderSpeedTexture;
        var flow = Frame("", "Flow.compute");
        // Flow runs four kernels each frame, each over 32 by 32 groups.
        Assert.Equal(new[] { "CSMain3", "CSMain", "CSMain4", "CSMain2" }, flow.Select(d => d.kernel));
        Assert.All(flow, d => Assert.Equal((32, 32, 1), (d.x, d.y, d.z)));
        // The speed texture is double-buffered: after the frame the current one is the array entry
        // at the buffer index, no longer the one from before.
        Assert.NotSame(before, Terrain.m_RenderSpeedTexture);
        Assert.Same(Terrain.m_RenderSpeedTextureAry[Terrain.m_RenderSpeedTextureAry_DbIdx], Terrain.m_RenderSpeedTexture);

        Assert.Empty(Frame("C", "Flow.compute"));
        Assert.Empty(Frame("V", "Flow.compute"));
        // V pauses only the frame it is pressed in.
        Assert.NotEmpty(Frame("V", "Flow.compute"));

        foreach (var (line, rate) in new[] { ("Alpha3", 0.95f), ("X", 0.8f), ("", 1f) })
        {
            // Evaporation is read from the second Flow dispatch, CSMain: 0.95 with Alpha3, 0.8
            // with X and 1 with neither key held.
            Assert.Equal(rate, Frame(line, "Flow.compute")[1].floats["m_EvaporationRate"]);
        }
    }

    [Fact]
    public void ParticlesAreDispatchedAndReadBack()
    {
        float age = Terrain.m_Particles[5].m_Age;
        // The stub's Dispatch changes nothing, so the frame's readback replaces this local edit
        // with the buffer's earlier contents and the original age returns.
        Terrain.m_Particles[5].m_Age = -1;
        var particle = Assert.Single(Frame("", "Particle.compute"));
        // 64 threads a group: all 65,536 particles in 1,024 groups, under the 65,535 a dispatch may have.
        Assert.Equal(("CSMain", 1024, 1, 1), (particle.kernel, particle.x, particle.y, particle.z));
        Assert.Equal(60f, particle.floats["cPatricleAgeMax"]);
        Assert.Equal(age, Terrain.m_Particles[5].m_Age);
    }

    [Fact]
    public void Key4ResetsTheGroundAndTheSources()
    {
        var raised = new Texture2D(512, 512, TextureFormat.RGBAFloat, false);
        // Raises every height by 1 and sets g to 0.5, so the slope check fails unless Alpha4
        // rebuilds the ground.
        raised.SetPixels(Read(Terrain.m_RenderTexture).Select(c => new Color(c.r + 1, 0.5f, 0, 1)).ToArray());
        Graphics.Blit(raised, Terrain.m_RenderTexture);
        Frame("Alpha1");

        Frame("Alpha4");
        AssertStartingSlope(Read(Terrain.m_RenderTexture));
        AssertDefaultSources(Frame("", "AddTextureHeight.compute"));
    }

    [Fact]
    public void F1TogglesTheHelpAndEscapeQuits()
    {
        // Help starts shown; F1 toggles it only on the frame it is pressed, so holding it into a
        // second frame does nothing.
        Frame("F1");
        Assert.False(m_Scene.m_HelpText.active);
        Frame("F1");
        Assert.False(m_Scene.m_HelpText.active);
        Frame("");
        Frame("F1");
        Assert.True(m_Scene.m_HelpText.active);

        bool quit = false;
        Action onQuit = () => quit = true;
        Application.quitting += onQuit;
        Frame("Escape");
        // The handler is removed because the event is static and would otherwise outlive this
        // test.
        Application.quitting -= onQuit;
        Assert.True(quit);
    }
}
