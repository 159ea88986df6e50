/*
 * Simulates hydraulic erosion on a 512×512 float heightmap whose red channel holds terrain height
 * and whose green channel holds water depth. Each frame, Update turns the mouse into a cursor
 * rotated by the camera's yaw and edits terrain or water through AddTextureHeight. It then pours
 * water at the listed sources, runs the flow compute kernels on the GPU render textures, and runs
 * the particle compute shader, reading all 65536 particles back into m_Particles. The CPU arrays
 * m_ColBuf, m_SpdBuf and m_VelocityBuf are synced with the render textures only while key 4 is
 * held: they are uploaded before the flow kernels and read back after them. Particle.calc and the
 * add/get height helpers work on m_ColBuf in UV space, and Start must run first because it creates
 * every texture, buffer and kernel index these steps use.
 */
using UnityEngine;

/// <summary>
/// Needs a MeshRenderer on this object and on m_Water, because Start and Update write textures and
/// cursor values into the first material of each.
/// </summary>
public class TextureUpdate : MonoBehaviour
{
    public GameObject m_HelpText;
    public bool m_IsDebugDisp;
    public int m_DebugDispStart;
    public int m_DebugDispEnd;
    public Camera m_Camera;

    /// <summary>
    /// Side length of every texture and CPU buffer, so each buffer holds 512*512 = 262144 pixels;
    /// getIdx uses it as the row stride.
    /// </summary>
    private const int cTextureWidth = 512;
    /// <summary>
    /// Particles spawn on a 256×256 grid, so neighbouring spawn points are two texels apart on the
    /// 512 texture.
    /// </summary>
    private const int cParticleWidth = 256;
    /// <summary>
    /// Equals cParticleWidth squared, so initPos maps each index to exactly one grid cell; it is
    /// also the compute buffer length.
    /// </summary>
    private const int cParticleMax = 65536;

    // 現在の設定では半分の解像度でパーティクルを計算しているので。
    private const float cResorusionRatio = 0.5f;

    /// <summary>
    /// Lifetime in calc steps. calc divides m_Age by it to get an age from 0 to 1, and a particle
    /// past it is respawned.
    /// </summary>
    private const float cPatricleAgeMax = 60;


    /// <summary>
    /// Spawn grid spacing in UV: 1/256 = 0.00390625.
    /// </summary>
    private const float cParticleStep = 1f / cParticleWidth;

    /// <summary>
    /// These tuning values feed Particle.calc and are copied to the particle compute shader in
    /// CalcParticle every frame, so inspector edits apply on the next frame.
    /// </summary>
    public float m_PtclSpeedThreshold = 0.001f;
    public float m_PtclSpeedParam = 1.0f;
    public float m_PtclNextLandCheckDistanceMul = 10.0f;
    public float m_PtclNextLandDeletPower = 3.0f;
    /// <summary>
    /// Scales the amount eroded per step in calc; m_SandMax stops further erosion once a particle's
    /// load reaches it.
    /// </summary>
    public float m_PtclSandGetPower = 5.0f;
    public float m_SandMax = 0.3f;

    public GameObject m_Water;

    //random writeがいる。
    public RenderTexture m_RenderTexture;

    /// <summary>
    /// Always the entry of m_RenderSpeedTextureAry at m_RenderSpeedTextureAry_DbIdx. updateWater
    /// reassigns it after every swap, and the kernels are rebound to it each frame.
    /// </summary>
    public RenderTexture m_RenderSpeedTexture;
    public RenderTexture[] m_RenderSpeedTextureAry;
    /// <summary>
    /// Either 0 or 1; selects the speed texture that is read this frame, while the other one
    /// receives CSMain4's output.
    /// </summary>
    public int m_RenderSpeedTextureAry_DbIdx;
    public RenderTexture m_RenderVelocityTexture;
    /// <summary>
    /// CPU staging textures: ReadPixels copies the render textures into them, and GetPixels fills
    /// m_ColBuf, m_SpdBuf and m_VelocityBuf from them.
    /// </summary>
    public Texture2D m_Texture;
    public Texture2D m_SpeedTexture;
    public Texture2D m_VelocityTexture;
    public float m_MouseX;
    public float m_MouseY;
    /// <summary>
    /// Cursor radius in UV units. Start halves it, so the default 0.1 becomes 0.05 (about 25
    /// texels), and the scroll wheel changes it by 0.05 per wheel unit.
    /// </summary>
    public float m_MouseR = 0.1f;

    private Material m_Material;

    /// <summary>
    /// CPU copy of the terrain texture in row-major order (index x + y*512), with r as terrain
    /// height and g as water depth. Particle.calc and every add/get helper read and write it; it
    /// reaches the GPU only through the Blit in InitTexture and in updateWater while key 4 is held.
    /// </summary>
    private Color[] m_ColBuf;
    private Color[] m_SpdBuf;
    private Color[] m_VelocityBuf;

    /// <summary>
    /// The ptcl buffer elements must match Particle field for field, because SetData and GetData
    /// copy the raw struct bytes.
    /// </summary>
    public ComputeShader _compute_shader;
    private ComputeBuffer _particleBuffer;
    private int _shader_kanel;

    /// <summary>
    /// Holds the four water flow kernels, which updateWater runs in the order CSMain3, CSMain,
    /// CSMain4, CSMain2.
    /// </summary>
    public ComputeShader _compute_shader_flow;
    private int _shader_kanel_flow;
    private int _shader_kanel_flow2;
    private int _shader_kanel_flow3;
    private int _shader_kanel_flow4;

    /// <summary>
    /// Sent to the flow kernels each frame. Update resets it every frame to 1.0, to 0.95 while 3 is
    /// held, or to 0.8 while X is held.
    /// </summary>
    public float m_EvaporationRate = 1.0f;

    /// <summary>
    /// Brush kernel that AddTextureHeight uses to edit terrainTex directly on the GPU.
    /// </summary>
    public ComputeShader _compute_shader_AddTextureHeight;
    private int _shader_kanel_AddTextureHeight;

    /// <summary>
    /// State of one erosion particle in UV space (0 to 1 on both axes), carrying eroded material in
    /// m_Sand. Its fields (an int, two Vector2 and two floats, 28 bytes in all) set the stride of
    /// _particleBuffer.
    /// </summary>
    public struct Particle
    {
        public int m_Idx;

        public Vector2 m_Pos;
        public Vector2 m_Spd;
        public float m_Sand;

        public float m_Age;


        /// <summary>
        /// Places the particle at its home grid cell and resets its age. For idx 300, y = 1 and x =
        /// 44, giving the position (0.171875, 0.00390625). Speed and sand are left unchanged.
        /// </summary>
        public void initPos(int idx)
        {
            m_Idx = idx;
            int y = idx / cParticleWidth;
            int x = idx - y * cParticleWidth;

            setPos(new Vector2(x * cParticleStep, y * cParticleStep));
            m_Age = 0;
        }
        public void setPos(Vector2 pos)
        {
            m_Pos = pos;
        }

        /// <summary>
        /// One step of the CPU erosion model. It accelerates the particle down the
        /// terrain-plus-water surface, erodes where the water is deep enough, deposits part of its
        /// load, and respawns it when it leaves the map or ages out; tu supplies the lookups and
        /// the edits to its m_ColBuf.
        /// </summary>
        public void calc(TextureUpdate tu)
        {
            m_Age++;

            // age runs from 0 to 1 over the lifetime, and ageInv weakens erosion as the particle
            // ages. At m_Age 45, age is 0.75 and erosion power is quartered.
            float age = m_Age / cPatricleAgeMax;
            float ageInv = 1.0f - age;

            // Friction, applied before this step's acceleration.
            m_Spd *= 0.99f;

            float waterHeight = tu.getWaterHeight(m_Pos);
            float terrainHeight = tu.getHeight(m_Pos);
            float nextLandHeight = 0;

            // In water the particle gets a slightly stronger push along the downhill direction. On
            // dry ground it gets less and keeps only 80% of its speed, so it quickly stalls.
            if (waterHeight > 0.01)
            {
                m_Spd += 0.00012f * tu.getTerraAndWaterNormal2D(m_Pos);
            }
            else
            {
                m_Spd += 0.00010f * tu.getTerraAndWaterNormal2D(m_Pos);
                m_Spd *= 0.8f;
            }

            // Water depth scales erosion up to a cap of 1: a depth of 0.05 gives 0.5, and any
            // depth from 0.1 up gives full strength.
            float speedMul = waterHeight * 10f;
            //特異点ができたので見る
            if (speedMul > 1)
            {
                speedMul = 1;
            }

            //水際なら強い。
            //強度が低い方が削りやすい。
            var speed = (m_Spd.magnitude + 0.0001f) * tu.m_PtclSandGetPower * speedMul * ageInv;

            // Erosion happens only in water deeper than 0.02 while the load is below m_SandMax,
            // and the removed height moves into m_Sand. Example: |m_Spd| 0.01, power 5, depth 0.1
            // and age 0 give (0.0101)*5*1*1 = 0.0505.
            if (waterHeight > 0.02 && speed > 0 && m_Sand < tu.m_SandMax)
            {
                tu.addHeight9(m_Pos, -speed);
                m_Sand += speed;
            }

            //未来を予測しましょうよ
            // 未来になにがまってるか。
            tu.getWaterHeight(m_Pos + m_Spd * tu.m_PtclNextLandCheckDistanceMul * 0.5f);

            // The particle moves after eroding, so erosion acts on the old cell and the deposits
            // below act on the new one.
            m_Pos += m_Spd;

            //速度に対する標準偏差
            float sp = (tu.m_PtclSpeedThreshold - m_Spd.magnitude) * tu.m_PtclSpeedParam;
            if (sp < 0.2f)
            {
                sp = 0.2f;
            }
            if (sp > 1)
            {
                sp = 1;
            }

            // Fraction of the load deposited this step: the larger of age + 0.5 and sp, capped at
            // 1. At age 0.25 with sp 0.2 it is 0.75, and from age 0.5 onward every step deposits
            // the whole load.
            float spWaterRate = age + 0.5f;
            if (spWaterRate < sp)
            {
                spWaterRate = sp;
            }
            if (spWaterRate > 1f)
            {
                spWaterRate = 1;
            }

            float addHeight;

            //地形固定化
            //あたる毎に積む。
            addHeight = m_Sand * spWaterRate;
            // The deposit passes through addHeight9Limit, which returns the share its target cells
            // refused back into m_Sand. With nextLandHeight at 0, every cell whose height plus
            // water is above 0 refuses.
            m_Sand -= addHeight;

            m_Sand += tu.addHeight9Limit(m_Pos, addHeight, nextLandHeight);
            // A further 0.00015 of the deposit goes one speed-step behind the particle (2 × 0.5 ×
            // m_Spd) without any limit check, and is taken from the load.
            addHeight *= 0.00015f;
            tu.addHeight9(m_Pos - m_Spd * 2f * (cResorusionRatio), addHeight);
            m_Sand -= addHeight;

            // Respawn condition: the particle has left the unit square or passed the age limit.
            if (m_Pos.x <= 0 ||
                m_Pos.x >= 1 ||
                m_Pos.y <= 0 ||
                m_Pos.y > 1 ||
                m_Age > cPatricleAgeMax
                )
            {
                //現在地形にリリースします
                m_Sand = tu.addHeight9Limit(m_Pos, m_Sand, nextLandHeight);

                //死亡時に道を作るようにする。
                if (waterHeight > 0.01)
                {
                    // Before this, the remaining load went through the limited 3×3 deposit and
                    // only the refused part is kept. In water deeper than 0.01, 15% of that part
                    // is spread over a 5×5 patch and 85% stays in m_Sand. initPos does not clear
                    // m_Sand, so the respawned particle carries it.
                    float deathAdd = 0.15f;
                    tu.addHeight25(m_Pos, m_Sand * deathAdd);
                    m_Sand *= (1 - deathAdd);
                }


                // Respawns at the home grid cell with up to ±0.025 jitter per axis and zero speed;
                // initPos resets the age.
                initPos(m_Idx);
                float add = 0.05f / 2;
                m_Pos.x += UnityEngine.Random.Range(-add, add);
                m_Pos.y += UnityEngine.Random.Range(-add, add);

                m_Spd *= 0;
            }
        }

    };

    //水流を作るやつ
    private const int cWaterSrcMax = 256;
    /// <summary>
    /// A water inflow point in UV; calcWaterSrc pours water at m_Pos every frame.
    /// </summary>
    public struct WaterSorce
    {
        public bool isEnable;
        public Vector2 m_Pos;
    };
    /// <summary>
    /// Fixed array of cWaterSrcMax (256) slots; only the first m_WaterSrcNum slots are poured.
    /// </summary>
    public WaterSorce[] m_WaterSrc;
    /// <summary>
    /// Count of active sources: AddWaterSrc appends at this index, and InitWaterSrc empties the
    /// list by resetting it to 0.
    /// </summary>
    private int m_WaterSrcNum = 0;

    private void Quit()
    {
        //アプリケーションを終了する
        Application.Quit();
    }
    /// <summary>
    /// Default layout, mirror-symmetric about u = 0.5: (0.195, 0.1), (0.345, 0.15), (0.5, 0.1),
    /// (0.655, 0.15), (0.805, 0.1). Repeated entries each pour again, so the 0.345 and 0.655 points
    /// get double flow and the centre triple, using nine slots. m_WaterSrc must already be
    /// allocated.
    /// </summary>
    private void setupWaterSrc()
    {

        float u1 = 0.195f;
        float v1 = 0.100f;

        float u2 = 0.345f;
        float v2 = 0.150f;

        float u3 = 0.5f;  //256/ 512
        float v3 = 0.100f;
        AddWaterSrc(u1, v1);
        AddWaterSrc(u2, v2);
        AddWaterSrc(u2, v2);

        AddWaterSrc(u3, v3);
        AddWaterSrc(u3, v3);
        AddWaterSrc(u3, v3);

        AddWaterSrc(1 - u2, v2);
        AddWaterSrc(1 - u2, v2);
        AddWaterSrc(1 - u1, v1);


    }
    // Use this for initialization
    void Start()
    {
        // Halves the cursor radius once, then creates the float textures, the random-write render
        // textures the kernels write to, and the CPU buffers. Order matters: m_ColBuf and m_SpdBuf
        // must exist before InitTexture, m_Particles before SetData, and m_WaterSrc before
        // setupWaterSrc.
        m_MouseR *= 0.5f;

        m_Texture = new Texture2D(cTextureWidth, cTextureWidth, TextureFormat.RGBAFloat, false);
        m_SpeedTexture = new Texture2D(cTextureWidth, cTextureWidth, TextureFormat.RGBAFloat, false);
        m_VelocityTexture = new Texture2D(cTextureWidth, cTextureWidth, TextureFormat.RGBAFloat, false);


        //RenderTexttureを作る
        m_RenderTexture = new RenderTexture(cTextureWidth, cTextureWidth, 0, RenderTextureFormat.ARGBFloat);

        //こここれもreadWriteするREF
        m_RenderTexture.enableRandomWrite = true;

        //RenderTexttureを作る
        //ダブルバファ化する
        m_RenderSpeedTextureAry = new RenderTexture[2];
        // Ping-pong pair: CSMain4 averages from one texture into the other, so it reads only the
        // previous values while writing the new ones.
        m_RenderSpeedTextureAry[0] = new RenderTexture(cTextureWidth, cTextureWidth, 0, RenderTextureFormat.ARGBFloat);
        m_RenderSpeedTextureAry[0].enableRandomWrite = true;
        m_RenderSpeedTextureAry[1] = new RenderTexture(cTextureWidth, cTextureWidth, 0, RenderTextureFormat.ARGBFloat);
        m_RenderSpeedTextureAry[1].enableRandomWrite = true;

        m_RenderSpeedTexture = m_RenderSpeedTextureAry[0];
        m_RenderSpeedTextureAry_DbIdx = 0;

        //RenderTexttureを作る
        m_RenderVelocityTexture = new RenderTexture(cTextureWidth, cTextureWidth, 0, RenderTextureFormat.ARGBFloat);

        //こここれもreadWriteするREF
        m_RenderVelocityTexture.enableRandomWrite = true;

        // Sizes the CPU buffers at 512*512; InitTexture later reloads them from the render
        // textures.
        m_VelocityBuf = m_VelocityTexture.GetPixels();

        m_ColBuf = m_Texture.GetPixels();
        m_SpdBuf = m_SpeedTexture.GetPixels();


        // The renderer's materials property gives per-object material instances, so the values set
        // here affect only this object and m_Water.
        Renderer _renderer = GetComponent<MeshRenderer>();
        Material[] materialAry = _renderer.materials;
        m_Material = materialAry[0];

        m_Material.SetTexture("_MainTex", m_RenderTexture);
        m_Material.SetTexture("_VelocityTex", m_RenderVelocityTexture);
        // m_Water's material reads the same terrain and velocity textures, so both meshes show one
        // simulation.
        m_Water.GetComponent<MeshRenderer>().materials[0].SetTexture("_MainTex", m_RenderTexture);
        m_Water.GetComponent<MeshRenderer>().materials[0].SetTexture("_VelocityTex", m_RenderVelocityTexture);

        InitParticle();
        InitTexture();

        m_WaterSrc = new WaterSorce[cWaterSrcMax];

        setupWaterSrc();

        // Kernel indices are looked up once here. The particle buffer below is sized cParticleMax
        // with the byte stride of Particle and is filled from m_Particles, which InitParticle
        // created.
        _shader_kanel = _compute_shader.FindKernel("CSMain");

        //長さとstructの大きさからバッファを生成
        _particleBuffer = new ComputeBuffer(cParticleMax, System.Runtime.InteropServices.Marshal.SizeOf(typeof(Particle)));

        //バッファにデータを格納
        _particleBuffer.SetData(m_Particles);


        _shader_kanel_flow = _compute_shader_flow.FindKernel("CSMain");
        _shader_kanel_flow2 = _compute_shader_flow.FindKernel("CSMain2");
        _shader_kanel_flow3 = _compute_shader_flow.FindKernel("CSMain3");
        _shader_kanel_flow4 = _compute_shader_flow.FindKernel("CSMain4");

        _shader_kanel_AddTextureHeight = _compute_shader_AddTextureHeight.FindKernel("CSMain");
    }

    /// <summary>
    /// Row-major index into the 512-wide buffers; for example, (3, 2) gives 1027.
    /// </summary>
    private int getIdx(int x, int y)
    {
        return x + y * cTextureWidth;
    }
    /// <summary>
    /// Creates all 65536 particles on the 256×256 grid, jitters each by up to ±0.05 in UV, and
    /// gives each a random starting age between 0 and 60 so they do not all respawn on the same
    /// frame.
    /// </summary>
    private void InitParticle()
    {
        m_Particles = new Particle[cParticleMax];
        int pidx = 0;
        for (int i = 0; i < m_Particles.Length; i++)
        {
            m_Particles[i] = new Particle();
            m_Particles[i].initPos(pidx);
            float s = 0.05f;
            m_Particles[i].m_Pos.x += UnityEngine.Random.Range(-s, s);
            m_Particles[i].m_Pos.y += UnityEngine.Random.Range(-s, s);
            m_Particles[i].m_Age = UnityEngine.Random.Range(0f, cPatricleAgeMax);
            pidx++;
        }

    }
    /// <summary>
    /// Shared with the GPU: SetData uploads it once in Start, and CalcParticle overwrites it from
    /// the buffer every frame.
    /// </summary>
    public Particle[] m_Particles;
    /// <summary>
    /// Cursor U from the last Update; cam_rot is the camera yaw in radians that rotates the cursor.
    /// </summary>
    public float cx;
    public float cam_rot;

    /// <summary>
    /// Binds the particle buffer and terrain texture, copies the tuning values, runs the particle
    /// kernel, then copies the buffer back into m_Particles with GetData, which waits for the GPU
    /// work to finish.
    /// </summary>
    private void CalcParticle()
    {
        _compute_shader.SetBuffer(_shader_kanel, "ptcl", _particleBuffer);
        _compute_shader.SetTexture(_shader_kanel, "terrainTex", m_RenderTexture);
        _compute_shader.SetVector("Resolution", new Vector2(m_RenderTexture.width, m_RenderTexture.height));

        _compute_shader.SetFloat("cPatricleAgeMax", cPatricleAgeMax);
        _compute_shader.SetFloat("m_PtclSandGetPower", m_PtclSandGetPower);
        _compute_shader.SetFloat("m_SandMax", m_SandMax);
        _compute_shader.SetFloat("m_PtclNextLandCheckDistanceMul", m_PtclNextLandCheckDistanceMul);
        _compute_shader.SetFloat("m_PtclNextLandDeletPower", m_PtclNextLandDeletPower);
        _compute_shader.SetFloat("m_PtclSpeedThreshold", m_PtclSpeedThreshold);
        _compute_shader.SetFloat("m_PtclSpeedParam", m_PtclSpeedParam);
        _compute_shader.SetFloat("cParticleWidth", cParticleWidth);
        _compute_shader.SetFloat("cParticleStep", cParticleStep);
        _compute_shader.SetFloat("cResorusionRatio", cResorusionRatio);

        // 65536/64 = 1024 groups; this covers every particle only if the kernel runs 64 threads
        // per group.
        _compute_shader.Dispatch(_shader_kanel, cParticleMax / 64, 1, 1);

        //データを受け取る
        _particleBuffer.GetData(m_Particles);
    }
    void OnDrawGizmos()
    {
    }

    //水位をadd上昇させる
    void AddRain(float add)
    {
        // Adds a random amount of water between 0 and add to every cell, in the CPU copy only; the
        // GPU sees it only through the key-4 upload in updateWater.
        for (int y = 0; y < m_Texture.height; y++)
        {
            for (int x = 0; x < m_Texture.width; x++)
            {
                int idx = getIdx(x, y);
                m_ColBuf[idx].g += UnityEngine.Random.RandomRange(0, add);
            }
        }
    }
    /// <summary>
    /// Resets the terrain to a plane sloping along y with no water: r = 0.5 + (1 - v)*0.5, where v
    /// runs from -1 at y = 0 to almost 1 at the top row. Height therefore falls from 1.5 through
    /// 1.0 at y = 256 to about 0.502. The result is blitted into m_RenderTexture, then all three
    /// CPU buffers are reloaded from their render textures.
    /// </summary>
    void InitTexture()
    {
        Color color = new Color(1, 1, 0, 1);
        for (int y = 0; y < m_Texture.height; y++)
        {
            for (int x = 0; x < m_Texture.width; x++)
            {
                int idx = getIdx(x, y);
                float u = (x - m_Texture.width / 2f) / (m_Texture.width * 0.5f);
                float v = (y - m_Texture.height / 2f) / (m_Texture.height * 0.5f);
                float h = Mathf.Pow(1.0f - Mathf.Sqrt(u * u + v * v), 0.5f);
                color.r = 0.5f + (1.0f - v) * 0.5f;
                color.g = 0f;
                color.b = 0f;
                if (color.g < 0)
                {
                    color.g = 0;
                }
                m_ColBuf[idx] = color;
                m_SpdBuf[idx] = new Color(0, 0, 0, 0);

            }
        }
        m_Texture.SetPixels(m_ColBuf);
        m_Texture.Apply();

        //renderTextureにCopy
        Graphics.Blit(m_Texture, m_RenderTexture);

        //RenderTextureの中身をm_TextureにLoad
        RenderTexture.active = m_RenderTexture;
        // ReadPixels copies from whichever render texture is active, so active is switched before
        // each read.
        m_Texture.ReadPixels(new Rect(0, 0, m_RenderTexture.width, m_RenderTexture.height), 0, 0);
        m_Texture.Apply();

        m_ColBuf = m_Texture.GetPixels();

        //流速テクスチャも読み込む
        RenderTexture.active = m_RenderSpeedTexture;
        m_SpeedTexture.ReadPixels(new Rect(0, 0, m_RenderSpeedTexture.width, m_RenderSpeedTexture.height), 0, 0);
        m_SpeedTexture.Apply();
        m_SpdBuf = m_SpeedTexture.GetPixels();




        RenderTexture.active = m_RenderVelocityTexture;
        m_VelocityTexture.ReadPixels(new Rect(0, 0, m_RenderVelocityTexture.width, m_RenderVelocityTexture.height), 0, 0);
        m_VelocityTexture.Apply();
        m_VelocityBuf = m_VelocityTexture.GetPixels();
    }
    /// <summary>
    /// Brush that adds add_height to the terrain and add_water to the water inside a UV circle of
    /// the given radius around (u, v). Unless Alpha4 is held without Keypad4, it runs the GPU
    /// kernel on m_RenderTexture and returns; otherwise it edits m_ColBuf, which updateWater
    /// uploads in the same frame.
    /// </summary>
    void AddTextureHeight(float u,float v,float radius ,float add_height,float add_water)
    {
        if (!Input.GetKey(KeyCode.Alpha4) || Input.GetKey(KeyCode.Keypad4))
        {
            _compute_shader_AddTextureHeight.SetTexture(_shader_kanel_AddTextureHeight, "terrainTex", m_RenderTexture);
            _compute_shader_AddTextureHeight.SetVector("Resolution", new Vector2(m_RenderTexture.width, m_RenderTexture.height));
            _compute_shader_AddTextureHeight.SetFloat("u", u);
            _compute_shader_AddTextureHeight.SetFloat("v", v);
            _compute_shader_AddTextureHeight.SetFloat("radius", radius);
            _compute_shader_AddTextureHeight.SetFloat("add_height", add_height);
            _compute_shader_AddTextureHeight.SetFloat("add_water", add_water);

            _compute_shader_AddTextureHeight.Dispatch(_shader_kanel_AddTextureHeight,1,1, 1);
            return;
        }

        //uvはテクスチャ長0～1
        Vector2 pos = new Vector2(u * m_Texture.width,v* m_Texture.height);
        //posを中心とした円で領域を選択する
        Color col;
        // CPU path: the brush's bounding square in texels, clipped to the texture. For u = v = 0.5
        // and radius 0.05, iRadius is 25 and x and y run from 231 up to, but not including, 281.
        int iRadius = (int)(radius * m_Texture.width);
        int sx = (int)((pos.x - iRadius));
        int sy = (int)((pos.y - iRadius));
        int ex = (int)((pos.x + iRadius));
        int ey = (int)((pos.y + iRadius));
        if (sx < 0) sx = 0;
        if (sy < 0) sy = 0;
        if (ex > m_Texture.width) ex = m_Texture.width;
        if (ey > m_Texture.height) ey = m_Texture.height;

        for (int y = sy; y < ey; y++)
        {
            for (int x = sx; x < ex; x++)
            {
                int idx = getIdx(x, y);
                col = m_ColBuf[idx];
                float tu = (float)x / m_Texture.width;
                float tv = (float)y / m_Texture.height;
                //中心からの差分を算出する
                float subPosX = u - tu;
                // Strength falls linearly from 10 at the centre to 5 at half the radius and 0 at
                // or beyond the edge. A left click (add_height 0.00125) raises the centre by
                // 0.0125 per frame.
                float subPosZ = v - tv;
                float length = Mathf.Sqrt(subPosX * subPosX + subPosZ * subPosZ);
                const float base_mag = 10.0f;
                var mag = base_mag * ((radius - length) / radius);
                if (mag < 0) mag = 0;

                col.r += add_height * mag;
                col.g += add_water * mag;
                m_ColBuf[idx] = col;

            }
        }

    }
    /// <summary>
    /// Maps the whole screen onto the middle of the UV square: with mul 0.8 and offset 0.1, the
    /// screen edges map to 0.1 and 0.9.
    /// </summary>
    public float cursor_offset = 0.1f;
    public float cursor_offset_mul = 0.8f;

    // Update is called once per frame
    void Update()
    {
        // Each frame: handles the quit and help keys, computes the cursor, applies mouse and key
        // edits, then runs the water sources, the flow kernels and the particle kernel in that
        // order. Holding 4 on either row then reloads m_ColBuf from the GPU, restores the default
        // sources, and resets the terrain through InitTexture on every frame it is held.
        if (Input.GetKey(KeyCode.Escape))
        {
            Quit();
        }
        if (Input.GetKeyDown(KeyCode.F1))
        {
            if (m_HelpText.active)
            {
                m_HelpText.active = false;
            } else
            {
                m_HelpText.active = true;
            }
        }

        // Screen position becomes UV with y flipped, then is rotated about (0.5, 0.5) by the
        // camera yaw and negated, a further 180° turn. With cam_rot 0 and the mouse at the left
        // edge and half height, the point (0.1, 0.5) becomes pos (-0.4, 0) and ends at (0.9, 0.5).
        cx = (Input.mousePosition.x * cursor_offset_mul / Screen.width) + cursor_offset;
        float cz = 1 - ((Input.mousePosition.y * cursor_offset_mul / Screen.height) + cursor_offset);

        Vector3 pos = new Vector3(cx-0.5f, cz-0.5f, 0);

        // Yaw of the camera's forward vector in radians, 0 when it looks along +z; EulerRotation
        // takes radians too.
        cam_rot = Mathf.Atan2(m_Camera.transform.forward.x, m_Camera.transform.forward.z);
        pos = Quaternion.EulerRotation(0, 0, cam_rot) * pos;

        cx = -pos.x + 0.5f;
        cz = -pos.y + 0.5f;

        m_Material.SetFloat("_CursorX", cx);
        m_Material.SetFloat("_CursorZ", cz);
        m_Material.SetFloat("_CursorRadius", m_MouseR);

        m_Water.GetComponent<MeshRenderer>().materials[0].SetFloat("_CursorX", cx);
        m_Water.GetComponent<MeshRenderer>().materials[0].SetFloat("_CursorZ", cz);
        m_Water.GetComponent<MeshRenderer>().materials[0].SetFloat("_CursorRadius", m_MouseR);

        // Brush rates: the left button raises terrain by 0.00125 × strength per frame, the right
        // lowers it by the same, and the middle adds 0.01 × strength of water over 30% of the
        // radius.
        const float biase = 0.25f; 
        if (Input.GetMouseButton(0))
        {
            AddTextureHeight(cx, cz, m_MouseR, 0.005f*biase, 0);
        }
        if (Input.GetMouseButton(1))
        {
            AddTextureHeight(cx, cz, m_MouseR, -0.005f*biase, 0);

        }
        if (Input.GetMouseButton(2))
        {
            AddTextureHeight(cx, cz, m_MouseR * 0.3f, 0, 0.01f);

        }
        // Key 1 appends a source at the cursor once per press; key 2 clears all sources on every
        // frame it is held.
        if (Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Keypad1))
        {
            AddWaterSrc(cx, cz);
        }
        if (Input.GetKey(KeyCode.Alpha2) || Input.GetKey(KeyCode.Keypad2))
        {
            InitWaterSrc();
        }
        // Set fresh each frame, so the rate returns to 1.0 once 3 and X are released; 3 takes
        // priority over X.
        if (Input.GetKey(KeyCode.Alpha3) || Input.GetKey(KeyCode.Keypad3))
        {
            m_EvaporationRate = 0.95f;
        }
        else
        {
            if (Input.GetKey(KeyCode.X))
            {
                m_EvaporationRate = 0.8f;
            }
            else
            {
                m_EvaporationRate = 1.0f;
            }
        }
        // Wheel changes are applied after this frame's brush edits, so the new radius is used from
        // the next frame.
        float wheel = Input.GetAxis("Mouse ScrollWheel");
        m_MouseR += wheel * 0.05f;

        // Sources and brush edits come first and flow second, so the particle kernel sees this
        // frame's water.
        calcWaterSrc();
        updateWater();
        CalcParticle();

        if (Input.GetKey(KeyCode.Alpha4) || Input.GetKey(KeyCode.Keypad4))
        {
            //RenderTextureの中身をm_TextureにLoad
            RenderTexture.active = m_RenderTexture;
            m_Texture.ReadPixels(new Rect(0, 0, m_RenderTexture.width, m_RenderTexture.height), 0, 0);
            m_Texture.Apply();

            m_ColBuf = m_Texture.GetPixels();

            InitWaterSrc();
            setupWaterSrc();
            InitTexture();


        }
    }
    bool m_HelpTextDisp = true;
    /// <summary>
    /// True until the first updateWater pass, which then loads m_SpdBuf once from the speed
    /// texture.
    /// </summary>
    bool mIsFirst = true;

    /// <summary>
    /// Runs the flow kernels on the GPU textures unless C is held or V was pressed this frame.
    /// CSMain4 writes into the spare speed texture, and the index then swaps so that CSMain2 and
    /// the next frame read the new one.
    /// </summary>
    void updateWater()
    {
        if (!Input.GetKey(KeyCode.C) && !Input.GetKeyDown(KeyCode.V))
        {
            //Blitしないとバッファから強制して値を書き込む方法がない。
            if (Input.GetKey(KeyCode.Alpha4)||Input.GetKey(KeyCode.Keypad4))
            { 
                // Key-4 mode: SetPixels and Apply move m_ColBuf into m_Texture, and Blit copies it
                // over m_RenderTexture, replacing any GPU-side changes not already read back.
                m_Texture.SetPixels(m_ColBuf);
                m_Texture.Apply();
                Graphics.Blit(m_Texture, m_RenderTexture);

            }
            _compute_shader_flow.SetTexture(_shader_kanel_flow3, "terrainTex", m_RenderTexture);
            _compute_shader_flow.SetTexture(_shader_kanel_flow3, "speedTex", m_RenderSpeedTexture);
            _compute_shader_flow.SetTexture(_shader_kanel_flow3, "velocityTex", m_RenderVelocityTexture);
            _compute_shader_flow.SetVector("Resolution", new Vector2(m_RenderTexture.width, m_RenderTexture.height));

            // 32×32 groups cover all 512×512 texels only if each group is 16×16 threads.
            _compute_shader_flow.Dispatch(_shader_kanel_flow3, 32, 32, 1);

            _compute_shader_flow.SetTexture(_shader_kanel_flow, "terrainTex", m_RenderTexture);
            _compute_shader_flow.SetTexture(_shader_kanel_flow, "speedTex", m_RenderSpeedTexture);
            _compute_shader_flow.SetTexture(_shader_kanel_flow, "velocityTex", m_RenderVelocityTexture);
            _compute_shader_flow.SetVector("Resolution", new Vector2(m_RenderTexture.width, m_RenderTexture.height));
            _compute_shader_flow.SetFloat("m_EvaporationRate", m_EvaporationRate);

            _compute_shader_flow.Dispatch(_shader_kanel_flow, 32, 32, 1);

            //速度テクスチャを平均化する。
            _compute_shader_flow.SetTexture(_shader_kanel_flow4, "speedTex", m_RenderSpeedTexture);
            // Reads the current speed texture and writes the averaged result into the other one of
            // the pair.
            _compute_shader_flow.SetTexture(_shader_kanel_flow4, "speedTex_dst", m_RenderSpeedTextureAry[1 - m_RenderSpeedTextureAry_DbIdx]);
            _compute_shader_flow.SetVector("Resolution", new Vector2(m_RenderTexture.width, m_RenderTexture.height));
            _compute_shader_flow.SetFloat("m_EvaporationRate", m_EvaporationRate);
            _compute_shader_flow.Dispatch(_shader_kanel_flow4, 32, 32, 1);
            // Swap, so later kernels and the next frame read the texture just written.
            m_RenderSpeedTextureAry_DbIdx = 1- m_RenderSpeedTextureAry_DbIdx;
            m_RenderSpeedTexture = m_RenderSpeedTextureAry[m_RenderSpeedTextureAry_DbIdx];

            _compute_shader_flow.SetTexture(_shader_kanel_flow2, "terrainTex", m_RenderTexture);
            _compute_shader_flow.SetTexture(_shader_kanel_flow2, "speedTex", m_RenderSpeedTexture);
            _compute_shader_flow.SetTexture(_shader_kanel_flow2, "velocityTex", m_RenderVelocityTexture);
            _compute_shader_flow.SetVector("Resolution", new Vector2(m_RenderTexture.width, m_RenderTexture.height));
            _compute_shader_flow.SetFloat("m_EvaporationRate", m_EvaporationRate);

            _compute_shader_flow.Dispatch(_shader_kanel_flow2, 32, 32, 1);


            //もとに戻す
            if (Input.GetKey(KeyCode.Alpha4) || Input.GetKey(KeyCode.Keypad4))
            {
                //RenderTextureの中身をm_TextureにLoad
                RenderTexture.active = m_RenderTexture;
                // Key-4 mode: reads all three textures back, so the CPU buffers used by the brush
                // and helpers match the GPU state after this step.
                m_Texture.ReadPixels(new Rect(0, 0, m_RenderTexture.width, m_RenderTexture.height), 0, 0);
                m_Texture.Apply();

                m_ColBuf = m_Texture.GetPixels();

                //流速テクスチャも読み込む
                RenderTexture.active = m_RenderSpeedTexture;
                m_SpeedTexture.ReadPixels(new Rect(0, 0, m_RenderSpeedTexture.width, m_RenderSpeedTexture.height), 0, 0);
                m_SpeedTexture.Apply();
                m_SpdBuf = m_SpeedTexture.GetPixels();

                RenderTexture.active = m_RenderVelocityTexture;
                m_VelocityTexture.ReadPixels(new Rect(0, 0, m_RenderVelocityTexture.width, m_RenderVelocityTexture.height), 0, 0);
                m_VelocityTexture.Apply();
                m_VelocityBuf = m_VelocityTexture.GetPixels();
            }

            if (mIsFirst){
                mIsFirst = false;
                RenderTexture.active = m_RenderSpeedTexture;
                m_SpeedTexture.ReadPixels(new Rect(0, 0, m_RenderSpeedTexture.width, m_RenderSpeedTexture.height), 0, 0);
                m_SpeedTexture.Apply();
                m_SpdBuf = m_SpeedTexture.GetPixels();

            }
        }
    }
    /// <summary>
    /// Empties the list by resetting the count only; the old slot contents are overwritten by later
    /// AddWaterSrc calls.
    /// </summary>
    private void InitWaterSrc()
    {
        m_WaterSrcNum = 0;
    }
    /// <summary>
    /// Appends at m_WaterSrcNum. A 257th call without InitWaterSrc indexes past the array and
    /// throws IndexOutOfRangeException.
    /// </summary>
    private void AddWaterSrc(float u,float v)
    {
        m_WaterSrc[m_WaterSrcNum].m_Pos = new Vector2(
              u, v);

        m_WaterSrcNum++;
    }
    private void calcWaterSrc()
    {
        // Each source pours 0.003 water at brush radius 0.005 (about 2 texels) every frame without
        // changing height; on the CPU path the centre gains 0.03 per frame.
        for(int i=0;i< m_WaterSrcNum; i++)
        {
            //地形は動かさないがね。
            AddTextureHeight(m_WaterSrc[i].m_Pos.x, m_WaterSrc[i].m_Pos.y, 0.005f, 0, 0.003f);
        }
    }

    void BlurTerrain()
    {
        if (Input.GetKey(KeyCode.C))
        {
        }
        if (Input.GetKeyDown(KeyCode.V))
        {
        }
    }

    /// <summary>
    /// Adds to the terrain height of one texel, with uv clamped to 0..0.9999 to keep the index in
    /// range. (0.5, 0.25) gives x 256, y 128, index 65792.
    /// </summary>
    private void addHeight(Vector2 uv, float add)
    {

        if (uv.x < 0) uv.x = 0;
        if (uv.y < 0) uv.y = 0;
        if (uv.x > 0.9999f) uv.x =0.9999f;
        if (uv.y > 0.9999f) uv.y =0.9999f;
        int idx = (int)(uv.x*m_Texture.width) + (int)(uv.y*m_Texture.height)* m_Texture.height;
        m_ColBuf[idx].r += add;
        //蓄積器
    }
    /// <summary>
    /// Spreads add over the 3×3 block around uv. The clamp margin of one texel plus 0.0001 keeps
    /// the centre between columns and rows 1 and 510, so all nine cells lie inside the buffer.
    /// </summary>
    private void addHeight9(Vector2 uv, float add)
    {
        float ofs = 1.0f / (m_Texture.width) + 0.0001f;

        if (uv.x < 0+ ofs) uv.x = 0 + ofs;
        if (uv.y < 0+ofs) uv.y = 0+ofs;
        if (uv.x > 0.9999f - ofs) uv.x = 0.9999f - ofs;
        if (uv.y > 0.9999f - ofs) uv.y = 0.9999f - ofs;
        int idx = (int)(uv.x * m_Texture.width) + (int)(uv.y * m_Texture.height) * m_Texture.height;

        //3x3
        add *= (1.0f / 9.0f);

        // Weights of 0.875 on the corners, 1 on the edges and 1.5 in the centre sum to 9, so after
        // the 1/9 scale the block receives exactly add; a negative add removes height the same
        // way.
        const float cMg = 0.875f;
        int w = m_Texture.height;
        m_ColBuf[idx - 1 - w].r += add * cMg;
        m_ColBuf[idx + 0 - w].r += add;
        m_ColBuf[idx + 1 - w].r += add * cMg;
        m_ColBuf[idx - 1].r += add ;
        m_ColBuf[idx + 0].r += add * 1.5f;
        m_ColBuf[idx + 1].r += add;
        m_ColBuf[idx - 1 + w].r += add * cMg;
        m_ColBuf[idx + 0 + w].r += add;
        m_ColBuf[idx + 1 + w].r += add * cMg;
    }
    /// <summary>
    /// 5×5 version with a two-texel margin (centre from 2 to 509), where t and w step one and two
    /// rows. Its weights sum to 26, so the patch receives 26/25 of add.
    /// </summary>
    private void addHeight25(Vector2 uv, float add)
    {
        float ofs = 2.0f / (m_Texture.width) + 0.0001f;

        if (uv.x < 0 + ofs) uv.x = 0 + ofs;
        if (uv.y < 0 + ofs) uv.y = 0 + ofs;
        if (uv.x > 0.9999f - ofs) uv.x = 0.9999f - ofs;
        if (uv.y > 0.9999f - ofs) uv.y = 0.9999f - ofs;
        int idx = (int)(uv.x * m_Texture.width) + (int)(uv.y * m_Texture.height) * m_Texture.height;

        add *= (1.0f / 25.0f);
        int w = m_Texture.height*2;

        int t = m_Texture.height;
        m_ColBuf[idx - 2 - w].r += add * 0.5f;
        m_ColBuf[idx - 1 - w].r += add * 0.75f;
        m_ColBuf[idx + 0 - w].r += add * 1.00f;
        m_ColBuf[idx + 1 - w].r += add * 0.75f;
        m_ColBuf[idx + 2 - w].r += add * 0.5f;

        m_ColBuf[idx - 2 - t].r += add * 0.75f;
        m_ColBuf[idx - 1 - t].r += add * 1.0f;
        m_ColBuf[idx + 0 - t].r += add * 2.00f;
        m_ColBuf[idx + 1 - t].r += add * 1.0f;
        m_ColBuf[idx + 2 - t].r += add * 0.75f;

        m_ColBuf[idx - 2].r += add * 1f;
        m_ColBuf[idx - 1].r += add * 2.00f;
        m_ColBuf[idx + 0].r += add * 2.00f;
        m_ColBuf[idx + 1].r += add * 2f;
        m_ColBuf[idx + 2].r += add * 1f;

        m_ColBuf[idx - 2 + t].r += add * 0.75f;
        m_ColBuf[idx - 1 + t].r += add * 1f;
        m_ColBuf[idx + 0 + t].r += add * 1.00f;
        m_ColBuf[idx + 1 + t].r += add * 2.00f;
        m_ColBuf[idx + 2 + t].r += add * 0.75f;

        m_ColBuf[idx - 2 + w].r += add * 0.5f;
        m_ColBuf[idx - 1 + w].r += add * 0.75f;
        m_ColBuf[idx + 0 + w].r += add * 1.00f;
        m_ColBuf[idx + 1 + w].r += add * 0.75f;
        m_ColBuf[idx + 2 + w].r += add * 0.5f;
    }
    /// <summary>
    /// Deposits add into cell idx and returns 0 only when that cell's terrain plus water is at or
    /// below limitHeight. Otherwise it deposits nothing and returns add, so the caller keeps the
    /// refused amount.
    /// </summary>
    private float addHeightLimitFunc(int idx, float add, float limitHeight)
    {
        //限界をみたす
        if (m_ColBuf[idx].r + m_ColBuf[idx].g > limitHeight)
        {
            // Refused: the full amount goes back to the caller untouched.
            return add;
        }
        else
        {
            m_ColBuf[idx].r += add;
            return 0.0f;
        }

    }
    /// <summary>
    /// Same clamping, footprint and weights as addHeight9, but each cell goes through
    /// addHeightLimitFunc and the refused parts are summed. If every cell refuses, it returns the
    /// full add; if all accept, it returns 0.
    /// </summary>
    private float addHeight9Limit(Vector2 uv, float add,float limitHeight)
    {
        float ofs = 1.0f / (m_Texture.width) + 0.0001f;

        if (uv.x < 0 + ofs) uv.x = 0 + ofs;
        if (uv.y < 0 + ofs) uv.y = 0 + ofs;
        if (uv.x > 0.9999f - ofs) uv.x = 0.9999f - ofs;
        if (uv.y > 0.9999f - ofs) uv.y = 0.9999f - ofs;
        int idx = (int)(uv.x * m_Texture.width) + (int)(uv.y * m_Texture.height) * m_Texture.height;

        //3x3
        add *= (1.0f / 9.0f);

        const float cMg = 0.875f;
        int w = m_Texture.height;


        float ret = 0.0f;
        ret += addHeightLimitFunc(idx - 1 - w, add * cMg, limitHeight);
        ret += addHeightLimitFunc(idx + 0 - w, add, limitHeight);
        ret += addHeightLimitFunc(idx + 1 - w, add * cMg, limitHeight);
        ret += addHeightLimitFunc(idx - 1, add, limitHeight);
        ret += addHeightLimitFunc(idx + 0, add * 1.5f, limitHeight);
        ret += addHeightLimitFunc(idx + 1, add, limitHeight);
        ret += addHeightLimitFunc(idx - 1 + w, add * cMg, limitHeight);
        ret += addHeightLimitFunc(idx + 0 + w, add, limitHeight);
        ret += addHeightLimitFunc(idx + 1 + w, add * cMg, limitHeight);
        return ret;
    }
    /// <summary>
    /// 5×5 limited deposit with an equal add/25 per call and no shaping; returns the sum of the
    /// refused amounts.
    /// </summary>
    private float addHeight25Limit(Vector2 uv, float add, float limitHeight)
    {
        float ofs = 2.0f / (m_Texture.width) + 0.0001f;

        if (uv.x < 0 + ofs) uv.x = 0 + ofs;
        if (uv.y < 0 + ofs) uv.y = 0 + ofs;
        if (uv.x > 0.9999f - ofs) uv.x = 0.9999f - ofs;
        if (uv.y > 0.9999f - ofs) uv.y = 0.9999f - ofs;
        int idx = (int)(uv.x * m_Texture.width) + (int)(uv.y * m_Texture.height) * m_Texture.height;

        add *= (1.0f / 25.0f);
        int w = m_Texture.height * 2;

        int t = m_Texture.height;
        float ret = 0;
        ret += addHeightLimitFunc(idx - 2 - w, add, limitHeight);
        ret += addHeightLimitFunc(idx - 1 - w, add, limitHeight);
        ret += addHeightLimitFunc(idx + 0 - w, add, limitHeight);
        ret += addHeightLimitFunc(idx + 1 - w, add, limitHeight);
        ret += addHeightLimitFunc(idx + 2 - w, add, limitHeight);

        ret += addHeightLimitFunc(idx - 2 - t, add, limitHeight);
        ret += addHeightLimitFunc(idx - 1 - t, add, limitHeight);
        ret += addHeightLimitFunc(idx + 0 - t, add, limitHeight);
        ret += addHeightLimitFunc(idx + 1 - t, add, limitHeight);
        ret += addHeightLimitFunc(idx + 2 - t, add, limitHeight);

        ret += addHeightLimitFunc(idx - 2, add, limitHeight); 
        ret += addHeightLimitFunc(idx - 1, add, limitHeight);
        ret += addHeightLimitFunc(idx + 0, add, limitHeight);
        ret += addHeightLimitFunc(idx + 1, add, limitHeight);
        ret += addHeightLimitFunc(idx + 2, add, limitHeight);

        ret += addHeightLimitFunc(idx - 2 + t, add, limitHeight);
        ret += addHeightLimitFunc(idx - 1 + t, add, limitHeight); 
        ret += addHeightLimitFunc(idx + 0 + t, add, limitHeight);
        ret += addHeightLimitFunc(idx + 1 + t, add, limitHeight);
        ret += addHeightLimitFunc(idx + 2 + t, add, limitHeight);

        ret += addHeightLimitFunc(idx - 2 + w, add, limitHeight);
        ret += addHeightLimitFunc(idx - 1 + w, add, limitHeight);
        ret += addHeightLimitFunc(idx + 0 + w, add, limitHeight);
        ret += addHeightLimitFunc(idx + 1 + w, add, limitHeight);
        ret += addHeightLimitFunc(idx + 2 + w, add, limitHeight);
        ret += addHeightLimitFunc(idx - 2 + t, add, limitHeight);

        return ret;
    }


    /// <summary>
    /// Terrain height (r) of the texel containing uv, clamped to the border, with no interpolation
    /// between texels.
    /// </summary>
    private float getHeight(Vector2 uv)
    {
        if (uv.x < 0) uv.x = 0;
        if (uv.y < 0) uv.y = 0;
        if (uv.x > 0.9999f) uv.x = 0.9999f;
        if (uv.y > 0.9999f) uv.y = 0.9999f;
        int idx = (int)(uv.x * m_Texture.width) + (int)(uv.y * m_Texture.height) * m_Texture.height;
        return m_ColBuf[idx].r;
    }

    /// <summary>
    /// Shifts uv by whole texels before the lookup: u 0.5 with ofs_x 2 becomes 0.50390625, which is
    /// texel 258. Offsets past the border clamp to the edge texel.
    /// </summary>
    private float getHeightIntOffset(Vector2 uv, int ofs_x, int ofs_y)
    {
        uv.x += (float)ofs_x / (m_Texture.width);
        uv.y += (float)ofs_y / (m_Texture.width);
        if (uv.x < 0) uv.x = 0;
        if (uv.y < 0) uv.y = 0;
        if (uv.x > 0.9999f) uv.x = 0.9999f;
        if (uv.y > 0.9999f) uv.y = 0.9999f;
        int idx = (int)(uv.x * m_Texture.width) + (int)(uv.y * m_Texture.height) * m_Texture.height;
        return m_ColBuf[idx].r;
    }
    /// <summary>
    /// Water depth (g), with the same clamping as getHeight.
    /// </summary>
    private float getWaterHeight(Vector2 uv)
    {
        if (uv.x < 0) uv.x = 0;
        if (uv.y < 0) uv.y = 0;
        if (uv.x > 0.9999f) uv.x = 0.9999f;
        if (uv.y > 0.9999f) uv.y = 0.9999f;
        int idx = (int)(uv.x * m_Texture.width) + (int)(uv.y * m_Texture.height) * m_Texture.height;
        return m_ColBuf[idx].g;
    }
    /// <summary>
    /// Terrain plus water, the surface that particles slide down.
    /// </summary>
    private float getTerraAndWaterHeight(Vector2 uv)
    {
        if (uv.x < 0) uv.x = 0;
        if (uv.y < 0) uv.y = 0;
        if (uv.x > 0.9999f) uv.x = 0.9999f;
        if (uv.y > 0.9999f) uv.y = 0.9999f;
        int idx = (int)(uv.x * m_Texture.width) + (int)(uv.y * m_Texture.height) * m_Texture.height;
        return m_ColBuf[idx].g+ m_ColBuf[idx].r;
    }


    /// <summary>
    /// Downhill direction from differences over 4 texels: c - a is positive when the point 4 texels
    /// toward smaller x is higher, which pushes toward +x. With the vertical term 0.002, a rise of
    /// 0.002 over 4 texels already gives (0.707, 0), and flat ground gives (0, 0).
    /// </summary>
    private Vector2 getNormal2D(Vector2 uv)
    {
        const float dix = 4.0f;
        float ofs = (1.0f / (m_Texture.width))*dix;
        float a, b, c;
        a = getHeight(uv);
        b = getHeight(uv - new Vector2(0, ofs));
        c = getHeight(uv - new Vector2(ofs, 0));
        float h = 0.002f;

        Vector3 n = new Vector3(c - a, h, b - a);
        n = n.normalized;
        return new Vector2(n.x, n.z);
    }

    /// <summary>
    /// Same as getNormal2D but on terrain plus water, so a water mound also pushes particles;
    /// Particle.calc uses this version.
    /// </summary>
    private Vector2 getTerraAndWaterNormal2D(Vector2 uv)
    {
        const float dix = 4.0f;
        float ofs = (1.0f / (m_Texture.width))*dix;
        float a, b, c;
        a = getTerraAndWaterHeight(uv);
        b = getTerraAndWaterHeight(uv - new Vector2(0, ofs));
        c = getTerraAndWaterHeight(uv - new Vector2(ofs, 0));

        float h = 0.002f;

        Vector3 n = new Vector3(c - a, h, b - a);
        n = n.normalized;
        return new Vector2(n.x, n.z);
    }
}
