/*
 * Runs a particle simulation of many small cubes on the GPU, with an optional smaller set stepped
 * on the CPU, pushed by two hand controllers and shaped by audio volume. Start first reads an
 * optional key:value preferences file. It then fills one compute buffer with randomized cubes, and
 * both the compute kernel and the draw material read that buffer. Each OnRenderObject sends
 * controller, physics, audio and visual parameters to the kernel, dispatches it and draws one
 * point per buffer element. When doCpuCubes is set, the CPU cubes are also stepped, uploaded to a
 * second buffer and drawn; a few lights follow sampled cubes, and proximity flags set during
 * render feed controller vibration in the next Update. A menu button press re-uploads the stored
 * starting cubes.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;

public class MakeCubes : MonoBehaviour {

    //A number of 3D cube objects 
    public bool loadData = true;
    /// <summary>
    /// Element count of the GPU buffer. The slider allows 0, but a value from the preferences file
    /// is clamped to 1..8000000.
    /// </summary>
    [Range(0,8000000)]
    public int cubeCount = 100000;

    /// <summary>
    /// Read during every render: bass volume scales the CPU cube forces, average volume sets the
    /// CPU cube size, and all four band volumes are passed to the compute shader.
    /// </summary>
    public AudioData audio;
    /// <summary>
    /// Base controller strength. It is multiplied by trigger pull, and by -0.1 while grip is held,
    /// which turns the pull into a tenth-strength push.
    /// </summary>
    [Range(0,200)]
    public float controllerForce = 50f;
    [Range(0,1)]
    public float dispersionDistance = .1f;
    /// <summary>
    /// Fraction of velocity removed per step. The shader and the CPU step both use 1 - dampening,
    /// so 0.005 keeps 99.5% of the velocity each step.
    /// </summary>
    [Range(0,0.01f)]
    public float dampening = .005f;
    [Range(0,10)]
    public float maxVelocity = 8f;
    [Range(-5, 5)]
    public float minForce = -1.5f;
    [Range(-5, 5)]
    public float maxForce = 1.5f;

    /// <summary>
    /// In the CPU step, this multiplies a controller's force on cubes closer than
    /// dispersionDistance; a negative value reverses the pull into a push at close range.
    /// </summary>
    [Range(-1,1)]
    public float dispersionFactor;

    /// <summary>
    /// minCharge and maxCharge bound the random mass each cube gets when created; in the CPU step,
    /// mass scales how strongly the controllers move that cube.
    /// </summary>
    [Range(0, 10)]
    public float minCharge = 1f;
    [Range(0, 10)]
    public float maxCharge = 5f;

    public Color velocityColorA = Color.blue;
    public Color velocityColorB = Color.red;

    [Range(0, 5)]
    public float lightRadius = 2f;

    [Range(0, 1)]
    public float minBrightness = .3f;

    /// <summary>
    /// CPU cubes are scaled between minSize and maxSize according to average audio volume; the same
    /// values, with maxSizeDistance, go to the compute shader.
    /// </summary>
    [Range(0,0.1f)]
    public float minSize = .0015f;
    [Range(0, 0.1f)]
    public float maxSize = 0.025f;
    [Range(0, 5)]
    public float maxSizeDistance = 1f;

    [Range(0, 1)]
    public float cubeOpacity = .5f;

    [Range(0,5)]
    public float velocityColorThreshold = 3f;

    /// <summary>
    /// Sent to the compute shader as an int; LoadData truncates and clamps file values to 0 or 1.
    /// </summary>
    [Range(0,1)]
    public int colorMode;

    [Range(0,1)]
    public float shadowStrength = .5f;

    /// <summary>
    /// Indexed 0..3 by the renderstyle preference (points, lines, quads, cubes), so it needs four
    /// entries when that key is used; an unrecognized style falls back to entry 0.
    /// </summary>
    public Material[] materialOptions;

    /// <summary>
    /// CPU copy of the starting cube state. It is kept after upload so Reset can write it back to
    /// the GPU buffer.
    /// </summary>
    private List<CubeData> cubes;
    //The buffer which contains our cube data
    private ComputeBuffer cubeBuffer;
    public Material mat;
    public Material cpuMat;
    //The compute shader that moves our cubes
    public ComputeShader compute;
    /// <summary>
    /// Created in Start and released in OnDestroy only when doCpuCubes is set.
    /// </summary>
    ComputeBuffer cpuBuffer;


    //Represents the main function of the compute shader, which is CSMain
    private int CSKernel;
    public bool doCpuCubes = false;
    CubeData[] cpuCubes;
    /// <summary>
    /// Parallel to cpuCubes by index: element i holds the left and right proximity flags of cube i.
    /// </summary>
    ExtraCubeData[] cpuCubeExtra;
    public int cpuCubeCount = 500;
    /// <summary>
    /// Number of lights that follow CPU cubes. OnRenderObject divides cpuCubeCount by it, so it
    /// must stay between 1 and cpuCubeCount when nonzero; LoadData enforces the upper bound.
    /// </summary>
    public int lightCount = 5;
    Light[] lights;
    /// <summary>
    /// Their world positions serve as the controller positions for both the GPU and CPU force
    /// calculations.
    /// </summary>
    public Transform leftSpawner, rightSpawner;
    public Controller leftCtrl, rightCtrl;
    /// <summary>
    /// A CPU cube closer than this to a controller flags it. Each flagged cube adds
    /// hapticPerParticle to that side's vibration fraction, which stops growing at 1.
    /// </summary>
    public float hapticProximity = .05f;
    public float hapticPerParticle = .01f;

    void Start()
    {

        // Loading comes first so file values for cubeCount, charges, cpuCubeCount and lightCount
        // are in place before buffers, cubes and lights are built.
        if (loadData)
        {
            LoadData();
        }

        cubes = new List<CubeData>();
        // Stride 56 must equal the byte size of CubeData and of the shader's matching struct; the
        // fields set below (three Vector3, one Color, one float) add up to 12+12+16+12+4 = 56.
        cubeBuffer = new ComputeBuffer(cubeCount, 56);
        if (doCpuCubes)
        {
            cpuCubes = CreateCPUCubes();
            // Sized by the larger of cubeCount and cpuCubeCount, so it is never smaller than the
            // cpuCubes array written into it each frame.
            cpuBuffer = new ComputeBuffer(Mathf.Max(cubeCount, cpuCubeCount), 56);
            cpuMat.SetBuffer("bufferPoints", cpuBuffer);
        }
        CSKernel = compute.FindKernel("CSMain");
        CreateBuffer();
    }

    /// <summary>
    /// Reads lines of the form key:value, with case-insensitive keys; lines starting with // are
    /// skipped. Each known key parses and clamps its value in its own try block, so a bad number
    /// logs a message and leaves that field unchanged. Text after a second colon lands in pieces[2]
    /// and is ignored.
    /// </summary>
    void LoadData()
    {

        String line;
        //Pass the file path and file name to the StreamReader constructor
        string path = Application.dataPath + "/../userprefs.txt";
        try
        {
            using (StreamReader sr = new StreamReader(path))
            {
                // While there's lines left in the text file, do this:
                do
                {
                    // ReadLine returns null at end of file. The continue below then jumps to the
                    // while test, which ends the loop, so a null line is never split.
                    line = sr.ReadLine();

                    if (String.IsNullOrEmpty(line)) { continue; }

                    if (line.StartsWith("//")) { continue; }

                    // RemoveEmptyEntries makes "minsize:" yield one piece, so pieces[1] throws;
                    // numeric keys catch that locally. A line of only colons yields no pieces at
                    // all, and that exception reaches the outer catch and stops reading.
                    string[] pieces = line.Split(new string[]{":"}, StringSplitOptions.RemoveEmptyEntries);

                    if (pieces[0].ToLower().Equals("cubecount"))
                    {
                        try
                        {
                            cubeCount = Mathf.Clamp(int.Parse(pieces[1]), 1, 8000000);
                        }
                        catch (System.Exception)
                        {
                            Debug.Log("Failed setting cubeCount. Current line is " + line);
                        }

                        // Logged whether or not parsing succeeded, so the message shows the value
                        // actually in effect.
                        Debug.Log("Set cubeCount to " + this.cubeCount);
                    }
                    else if (pieces[0].ToLower().Equals("renderstyle"))
                    {
                        // -1 marks an unrecognized style. The pieces[1] reads here have no local
                        // try, so a renderstyle line with no value ends loading through the outer
                        // catch.
                        int renderType = -1;
                        if (pieces[1].Trim().ToLower().Equals("points"))
                        {
                            renderType = 0;
                        }
                        else if (pieces[1].Trim().ToLower().Equals("lines"))
                        {
                            renderType = 1;
                        }
                        else if (pieces[1].Trim().ToLower().Equals("quads"))
                        {
                            renderType = 2;
                        }
                        else if (pieces[1].Trim().ToLower().Equals("cubes"))
                        {
                            renderType = 3;
                        }

                        if (renderType > -1)
                        {
                            this.mat = materialOptions[renderType];
                            Debug.Log("Set renderStyle to " + materialOptions[renderType].name);
                        }
                        else
                        {
                            this.mat = materialOptions[0];
                            Debug.Log("Failed setting render style. Current line is " + line);
                        }
                    }
                    else if (pieces[0].ToLower().Equals("antialiasing"))
                    {
                        try
                        {
                            // Maps the clamped value to a sample count of 1, 2, 4 or 8: 3 becomes
                            // 4, and 6 becomes 8.
                            int val = Mathf.Clamp(int.Parse(pieces[1]), 1, 8);
                            if (val == 1)
                            {
                                QualitySettings.antiAliasing = val;
                            }
                            else if (val == 2)
                            {
                                QualitySettings.antiAliasing = val;
                            }
                            else if (val <= 4)
                            {
                                QualitySettings.antiAliasing = 4;
                            }
                            else
                            {
                                QualitySettings.antiAliasing = 8;
                            }
                        }
                        catch (System.Exception)
                        {
                            Debug.Log("Failed setting anti-aliasing. Current line is " + line);
                        }

                        Debug.Log("Set antialiasing to " + QualitySettings.antiAliasing);
                    }
                    else if (pieces[0].ToLower().Equals("controllerforce"))
                    {
                        try
                        {
                            this.controllerForce = Mathf.Clamp(float.Parse(pieces[1]), 0, 200);
                        }
                        catch (System.Exception)
                        {
                            Debug.Log("Failed setting controllerForce. Current line is " + line);
                        }

                        Debug.Log("Set controllerForce to " + this.controllerForce);
                    }
                    else if (pieces[0].ToLower().Equals("minforce"))
                    {
                        try
                        {
                            this.minForce = Mathf.Clamp(float.Parse(pieces[1]), -5, 5);
                        }
                        catch (System.Exception)
                        {
                            Debug.Log("Failed setting minForce. Current line is " + line);
                        }

                        Debug.Log("Set minForce to " + this.minForce);
                    }
                    else if (pieces[0].ToLower().Equals("maxforce"))
                    {
                        try
                        {
                            this.maxForce = Mathf.Clamp(float.Parse(pieces[1]), -5, 5);
                        }
                        catch (System.Exception)
                        {
                            Debug.Log("Failed setting maxForce. Current line is " + line);
                        }

                        Debug.Log("Set maxForce to " + this.maxForce);
                    }
                    else if (pieces[0].ToLower().Equals("dispersiondistance"))
                    {
                        try
                        {
                            this.dispersionDistance = Mathf.Clamp(float.Parse(pieces[1]), 0, 1);
                        }
                        catch (System.Exception)
                        {
                            Debug.Log("Failed setting dispersionDistance. Current line is " + line);
                        }

                        Debug.Log("Set dispersionDistance to " + this.dispersionDistance);
                    }
                    else if (pieces[0].ToLower().Equals("dispersionfactor"))
                    {
                        try
                        {
                            this.dispersionFactor = Mathf.Clamp(float.Parse(pieces[1]), -1, 1);
                        }
                        catch (System.Exception)
                        {
                            Debug.Log("Failed setting dispersionFactor. Current line is " + line);
                        }

                        Debug.Log("Set dispersionFactor to " + this.dispersionFactor);
                    }
                    else if (pieces[0].ToLower().Equals("dampening"))
                    {
                        try
                        {
                            this.dampening = Mathf.Clamp(float.Parse(pieces[1]), 0, 0.01f);
                        }
                        catch (System.Exception)
                        {
                            Debug.Log("Failed setting dampening. Current line is " + line);
                        }

                        Debug.Log("Set dampening to " + this.dampening);
                    }
                    else if (pieces[0].ToLower().Equals("maxvelocity"))
                    {
                        try
                        {
                            this.maxVelocity = Mathf.Clamp(float.Parse(pieces[1]), 0, 10);
                        }
                        catch (System.Exception)
                        {
                            Debug.Log("Failed setting maxVelocity. Current line is " + line);
                        }

                        Debug.Log("Set maxVelocity to " + this.maxVelocity);
                    }
                    else if (pieces[0].ToLower().Equals("mincharge"))
                    {
                        try
                        {
                            this.minCharge = Mathf.Clamp(float.Parse(pieces[1]), 0, 10);
                        }
                        catch (System.Exception)
                        {
                            Debug.Log("Failed setting minCharge. Current line is " + line);
                        }

                        Debug.Log("Set minCharge to " + this.minCharge);
                    }
                    else if (pieces[0].ToLower().Equals("maxcharge"))
                    {
                        try
                        {
                            this.maxCharge = Mathf.Clamp(float.Parse(pieces[1]), 0, 10);
                        }
                        catch (System.Exception)
                        {
                            Debug.Log("Failed setting maxCharge. Current line is " + line);
                        }

                        Debug.Log("Set maxCharge to " + this.maxCharge);
                    }
                    else if (pieces[0].ToLower().Equals("shadowstrength"))
                    {
                        try
                        {
                            this.shadowStrength = Mathf.Clamp(float.Parse(pieces[1]), 0, 1);
                        }
                        catch (System.Exception)
                        {
                            Debug.Log("Failed setting shadowStrength. Current line is " + line);
                        }

                        Debug.Log("Set shadowStrength to " + this.shadowStrength);
                    }
                    else if (pieces[0].ToLower().Equals("minbrightness"))
                    {
                        try
                        {
                            this.minBrightness = Mathf.Clamp(float.Parse(pieces[1]), 0, 1);
                        }
                        catch (System.Exception)
                        {
                            Debug.Log("Failed setting minBrightness. Current line is " + line);
                        }

                        Debug.Log("Set minBrightness to " + this.minBrightness);
                    }
                    else if (pieces[0].ToLower().Equals("lightradius"))
                    {
                        try
                        {
                            // The lower bound here is 0.1, tighter than the inspector slider's 0;
                            // maxSizeDistance below does the same.
                            this.lightRadius = Mathf.Clamp(float.Parse(pieces[1]), 0.1f, 5);
                        }
                        catch (System.Exception)
                        {
                            Debug.Log("Failed setting lightRadius. Current line is " + line);
                        }

                        Debug.Log("Set lightRadius to " + this.lightRadius);
                    }
                    else if (pieces[0].ToLower().Equals("minsize"))
                    {
                        try
                        {
                            this.minSize = Mathf.Clamp(float.Parse(pieces[1]), 0, 0.1f);
                        }
                        catch (System.Exception)
                        {
                            Debug.Log("Failed setting minSize. Current line is " + line);
                        }

                        Debug.Log("Set minSize to " + this.minSize);
                    }
                    else if (pieces[0].ToLower().Equals("maxsize"))
                    {
                        try
                        {
                            this.maxSize = Mathf.Clamp(float.Parse(pieces[1]), 0, 0.1f);
                        }
                        catch (System.Exception)
                        {
                            Debug.Log("Failed setting maxSize. Current line is " + line);
                        }

                        Debug.Log("Set maxSize to " + this.maxSize);
                    }
                    else if (pieces[0].ToLower().Equals("maxsizedistance"))
                    {
                        try
                        {
                            this.maxSizeDistance = Mathf.Clamp(float.Parse(pieces[1]), 0.1f, 5);
                        }
                        catch (System.Exception)
                        {
                            Debug.Log("Failed setting maxSizeDistance. Current line is " + line);
                        }

                        Debug.Log("Set maxSizeDistance to " + this.maxSizeDistance);
                    }
                    else if (pieces[0].ToLower().Equals("cpucubecount"))
                    {
                        try
                        {
                            // Parsed as a float and truncated, so "250.9" gives 250. lightCount is
                            // then re-clamped so it never exceeds the new cpuCubeCount, whichever
                            // order the two keys appear in.
                            this.cpuCubeCount = (int)Mathf.Clamp(float.Parse(pieces[1]), 0, 1000);
                            this.lightCount = Mathf.Clamp(this.lightCount, 0, cpuCubeCount);
                        }
                        catch (System.Exception)
                        {
                            Debug.Log("Failed setting cpuCubeCount. Current line is " + line);
                        }

                        Debug.Log("Set cpuCubeCount to " + this.cpuCubeCount);
                    }
                    else if (pieces[0].ToLower().Equals("lightcount"))
                    {
                        try
                        {
                            // Capped by cpuCubeCount; a later cpucubecount line caps it again.
                            this.lightCount = (int)Mathf.Clamp(float.Parse(pieces[1]), 0, cpuCubeCount);
                        }
                        catch (System.Exception)
                        {
                            Debug.Log("Failed setting lightCount. Current line is " + line);
                        }

                        Debug.Log("Set lightCount to " + this.lightCount);
                    }
                    else if (pieces[0].ToLower().Equals("colormode"))
                    {
                        try
                        {
                            // Truncation means only values of 1 or more select mode 1; "0.7" gives
                            // 0.
                            this.colorMode = (int)Mathf.Clamp(float.Parse(pieces[1]), 0, 1);
                        }
                        catch (System.Exception)
                        {
                            Debug.Log("Failed setting colorMode. Current line is " + line);
                        }

                        Debug.Log("Set colorMode to " + this.colorMode);
                    }
                    else
                    {
                        Debug.Log("Found unusual pieces[0] value of " + pieces[0] + ", line is " + line);
                    }

                }
                while (line != null);

                sr.Close();
            }
        }
        catch (System.Exception e)
        {
            // Any exception that escapes the per-key handlers ends loading here, including a
            // missing or unreadable file. Fields set by earlier lines keep their new values, and
            // the success message is skipped.
            Debug.Log("Encountered exception during loading " + Application.dataPath + "/userprefs.txt: " + e.Message);
            return;
        }
        Debug.Log("Successfully read userprefs.txt");
    }

    void Update()
    {

        // Trims the stored starting list if cubeCount has been lowered since Start.
        ClearOldCubes();


        if (doCpuCubes)
        {
            // l and r sum hapticPerParticle over CPU cubes whose flags were set during the
            // previous render. Each flag is cleared as it is counted, so a contact adds once per
            // frame.
            float l = 0;
            float r = 0;
            for (int i = 0; i < cpuCubes.Length; i++)
            {
                if (cpuCubeExtra[i].proxToggleL)
                {
                    l += hapticPerParticle;
                    cpuCubeExtra[i].proxToggleL = false;
                }
                if (cpuCubeExtra[i].proxToggleR)
                {
                    r += hapticPerParticle;
                    cpuCubeExtra[i].proxToggleR = false;
                }
            }

            if (l > 0)
            {
                // Lerp clamps its fraction to 0..1. At 0.01 per cube, 30 flagged cubes give 0.3
                // and a pulse of 1199, and 100 or more cubes saturate at 3999.
                ViveInput.SendVibrationLeft((ushort)Mathf.Lerp(0f, 3999f, l));
            }
            if (r > 0)
            {
                ViveInput.SendVibrationRight((ushort)Mathf.Lerp(0f, 3999f, r));
            }
        }

        // A menu press on either controller restores the GPU cubes to their starting state.
        if (ViveInput.Right.Buttons.Menu.Equals(ButtonState.PressDown) || ViveInput.Left.Buttons.Menu.Equals(ButtonState.PressDown))
        {
            Reset();
        }
    }

    /// <summary>
    /// Builds cubeCount cubes inside a 0.5-radius sphere centered at (0, 1.2, 0). Each gets a tiny
    /// starting velocity pointing toward the world origin and a random mass from
    /// minCharge..maxCharge. The cubes are kept in the list for Reset, and one buffer is bound to
    /// both the kernel and the draw material, so the draw shows whatever the kernel wrote.
    /// </summary>
    void CreateBuffer()
    {

        for (int i = 0; i < cubeCount; i++)
        {

            var curCube = new CubeData();

            curCube.position = new Vector3(0, 1.2f, 0) + UnityEngine.Random.insideUnitSphere * 0.5f;

            //Scale
            curCube.scale = Vector3.one * UnityEngine.Random.Range(0.001f, 0.002f);

            //Color
            curCube.color = Color.Lerp(Color.cyan, Color.magenta, UnityEngine.Random.Range(0f, 1f));

            //Velocity
            curCube.velocity = -curCube.position * 0.0001f;

            //Mass
            curCube.mass = UnityEngine.Random.Range(this.minCharge, this.maxCharge);

            cubes.Add(curCube);

        }

        cubeBuffer.SetData(cubes.ToArray());

        //Put data into compute buffer
        compute.SetBuffer(CSKernel, "outputBuffer", cubeBuffer);


        mat.SetBuffer("bufferPoints", cubeBuffer);

    }


    /// <summary>
    /// Builds the CPU cubes the same way as CreateBuffer, a matching array of cleared proximity
    /// flags, and lightCount lights with range 2 and intensity 0.7 under a new "Lights" object. It
    /// assigns the cpuCubes field itself and also returns the array, which Start assigns again.
    /// </summary>
    CubeData[] CreateCPUCubes()
    {
        cpuCubes = new CubeData[cpuCubeCount];
        for (int i = 0; i < cpuCubeCount; i++)
        {

            var curCube = new CubeData();

            curCube.position = new Vector3(0, 1.2f, 0) + UnityEngine.Random.insideUnitSphere * 0.5f;

            //Scale
            curCube.scale = Vector3.one * UnityEngine.Random.Range(0.001f, 0.002f);

            //Color
            curCube.color = Color.Lerp(Color.cyan, Color.magenta, UnityEngine.Random.Range(0f, 1f));

            //Velocity
            curCube.velocity = -curCube.position * 0.0001f;

            //Mass
            curCube.mass = UnityEngine.Random.Range(this.minCharge, this.maxCharge);

            cpuCubes[i] = curCube;

        }

        // Same length as cpuCubes, so UpdateCube can pair the two arrays by index.
        cpuCubeExtra = new ExtraCubeData[cpuCubeCount];
        for (int i = 0; i < cpuCubeExtra.Length; i++)
        {
            var curCube = new ExtraCubeData();
            curCube.proxToggleL = false;
            curCube.proxToggleR = false;
            cpuCubeExtra[i] = curCube;
        }

        // The lights start at the origin; OnRenderObject moves and colors them onto sampled cubes
        // every frame.
        GameObject lightsHolder = new GameObject("Lights");
        lights = new Light[lightCount];

        for (int i = 0; i < lights.Length; i++)
        {
            GameObject lightHolder = new GameObject("Light_" + i);
            lightHolder.transform.parent = lightsHolder.transform;
            lights[i] = lightHolder.AddComponent<Light>();

            lights[i].range = 2;
            lights[i].intensity = .7f;
        }

        return cpuCubes;
    }

    /// <summary>
    /// Overwrites the kernel's current positions and velocities with the stored starting list. CPU
    /// cubes are not touched.
    /// </summary>
    void Reset()
    {
        //Reset cubes
        cubeBuffer.SetData(cubes.ToArray());
    }

    void ClearOldCubes()
    {
        // Drops the oldest entries from the front until no more than cubeCount remain. The list is
        // filled only by CreateBuffer, so this acts only if cubeCount has been lowered since then.
        while (cubes.Count > cubeCount)
        {
            cubes.RemoveAt(0);
        }
    }

    //Called to send data to compute shader after rendering objects
    void OnRenderObject()
    {
        // Parameters are set before Dispatch so this frame's simulation step sees the current
        // controller, physics and audio values.
        SetControllerData();
        SetPhysicsData();
        SetVisualData();

        // Receives the fixed StaticFPS.frameRate, not the measured frame time.
        compute.SetFloat("timePerFrame", StaticFPS.frameRate);

        // Dispatches a fixed 20x20x20 grid of thread groups whatever cubeCount is; how many
        // threads that covers depends on the kernel's declared group size.
        compute.Dispatch(CSKernel, 20, 20, 20);

        mat.SetPass(0);
        // Draws one point per buffer element. The material reads each point from bufferPoints, so
        // no mesh is needed.
        Graphics.DrawProcedural(MeshTopology.Points, cubeBuffer.count);

        if (doCpuCubes)
        {
            for (int i = 0; i < cpuCubes.Length; i++)
            {
                UpdateCube(ref cpuCubes[i], ref cpuCubeExtra[i]);
                // With no lights, the sampling below is skipped, which also avoids dividing by
                // zero.
                if (lightCount == 0)
                {
                    continue;
                }
                // lightStep spaces the sampled cubes evenly: 500 cubes and 5 lights give a step of
                // 100, so cubes 0, 100, 200, 300 and 400 carry lights 0 to 4. With 7 lights the
                // step is 71, and cube 497 would map to light 7, which the bounds test below
                // excludes.
                int lightStep = cpuCubeCount / lightCount;
                if (i % lightStep == 0 && i / lightStep < lights.Length)
                {
                    lights[i / lightStep].transform.position = cpuCubes[i].position;
                    lights[i / lightStep].color = cpuCubes[i].color;
                }
            }
            // Uploads only after every cube has been stepped, so the draw shows one consistent
            // frame.
            cpuBuffer.SetData(cpuCubes);
            cpuMat.SetPass(0);
            Graphics.DrawProcedural(MeshTopology.Points, cpuCubes.Length);
        }
    }

    void SetControllerData()
    {

        compute.SetVector("controllerPositionR", new Vector4(rightSpawner.position.x, rightSpawner.position.y, rightSpawner.position.z));
        compute.SetVector("controllerVelocityR", new Vector4(ViveInput.Right.Velocity.x, ViveInput.Right.Velocity.y, ViveInput.Right.Velocity.z));
        // Mass is controllerForce times the grip factor times the trigger pull. With force 50 and
        // the trigger half pulled that is 25, or -2.5 while gripping.
        compute.SetFloat("controllerMassR", controllerForce * (ViveInput.Right.Buttons.Grip.Equals(ButtonState.Pressed) ? -.1f : 1) * ViveInput.Right.TriggerAxis);
        // Feedback value for the controller object: trigger pull, halved while grip is held.
        rightCtrl.value = (ViveInput.Right.Buttons.Grip.Equals(ButtonState.Pressed) ? .5f : 1) * ViveInput.Right.TriggerAxis;

        compute.SetVector("controllerPositionL", new Vector4(leftSpawner.position.x, leftSpawner.position.y, leftSpawner.position.z));
        compute.SetVector("controllerVelocityL", new Vector4(ViveInput.Left.Velocity.x, ViveInput.Left.Velocity.y, ViveInput.Left.Velocity.z));
        compute.SetFloat("controllerMassL", controllerForce * (ViveInput.Left.Buttons.Grip.Equals(ButtonState.Pressed) ? -.1f : 1) * ViveInput.Left.TriggerAxis);
        leftCtrl.value = (ViveInput.Left.Buttons.Grip.Equals(ButtonState.Pressed) ? .5f : 1) * ViveInput.Left.TriggerAxis;
        
        compute.SetVector("controllerPositionH", new Vector4(ViveInput.HMD.Position.x, ViveInput.HMD.Position.y, ViveInput.HMD.Position.z));
        // The head position is sent with zero mass.
        compute.SetFloat("controllerMassH", 0);

    }

    void SetPhysicsData()
    {
        compute.SetFloat("dispersionDistance", dispersionDistance);
        compute.SetFloat("dispersionFactor", dispersionFactor);
        // Sent as a per-step retention factor, so 0.005 becomes 0.995.
        compute.SetFloat("dampening", 1 - dampening);
        compute.SetFloat("maxVelocity", maxVelocity);
        compute.SetFloat("maxForce", maxForce);
        compute.SetFloat("minForce", minForce);
    }

    void SetVisualData()
    {
        // Only shadow strength goes to the draw material; every other value in this method goes to
        // the compute shader.
        mat.SetFloat("_ShadowStrength", shadowStrength);

        compute.SetFloat("bassAudio", audio.bassVol);
        compute.SetFloat("midAudio", audio.midVol);
        compute.SetFloat("trebleAudio", audio.trebleVol);
        compute.SetFloat("avgAudio", audio.avgVol);



        compute.SetFloat("minBrightness", this.minBrightness);
        compute.SetFloat("lightRadius", this.lightRadius);

        compute.SetFloat("minSize", this.minSize);
        compute.SetFloat("maxSize", this.maxSize);
        compute.SetFloat("maxSizeDistance", this.maxSizeDistance);

        compute.SetFloat("velocityColorThreshold", this.velocityColorThreshold);
        compute.SetVector("velocityColorA", this.velocityColorA);
        compute.SetVector("velocityColorB", this.velocityColorB);

        compute.SetInt("colorMode", this.colorMode);
    }

    void OnDestroy()
    {
        // Compute buffers are released by hand. cpuBuffer is released only on the same doCpuCubes
        // condition under which Start created it.
        cubeBuffer.Release();
        cubeBuffer.Dispose();
        if (doCpuCubes)
        {
            cpuBuffer.Release();
            cpuBuffer.Dispose();
        }
    }

    /// <summary>
    /// Advances one CPU cube by one frame. Each controller pulls it with a force that falls off
    /// with distance, scaled by bass volume. Position is then integrated, and speed is clamped and
    /// damped. Color follows the direction of motion, size follows average volume, and the
    /// proximity flags that feed the next Update's haptics are set.
    /// </summary>
    void UpdateCube(ref CubeData curCube, ref ExtraCubeData curCubeExtra)
    {

        var rightCtrlPos = rightSpawner.position;
        // Same grip and trigger weighting that SetControllerData sends to the shader for this
        // hand.
        var rightCtrlFrc = (ViveInput.Right.Buttons.Grip.Equals(ButtonState.Pressed) ? -.1f : 1) * controllerForce * ViveInput.Right.TriggerAxis;

        var leftCtrlPos = leftSpawner.position;
        var leftCtrlFrc = (ViveInput.Left.Buttons.Grip.Equals(ButtonState.Pressed) ? -.1f : 1) * controllerForce * ViveInput.Left.TriggerAxis;

        float dampening = 1 - this.dampening;

        Vector3 leftDiff = (leftCtrlPos - curCube.position);
        Vector3 rightDiff = (rightCtrlPos - curCube.position);

        float leftDist = Vector3.Magnitude(leftDiff);
        float rightDist = Vector3.Magnitude(rightDiff);

        // This constant times the cube's mass sets how strongly this cube responds to the
        // controllers.
        float intensity = 6.674e-06f * curCube.mass;

        // Time step from the fixed frame rate: 1/90 s at the default 90.
        float ts = 1f / StaticFPS.frameRate;

        // diff is not normalized, so the force magnitude falls off as 1/dist. With force 50, mass
        // 3 and distance 0.5: 50 x 2.0022e-5 x 0.5 / 0.25 is about 0.002.
        Vector3 leftForce = leftCtrlFrc * leftDiff * intensity / (leftDist * leftDist);
        Vector3 rightForce = rightCtrlFrc * rightDiff * intensity / (rightDist * rightDist);

        if (leftDist < dispersionDistance)
        {
            leftForce *= dispersionFactor;
        }

        if (rightDist < dispersionDistance)
        {
            rightForce *= dispersionFactor;
        }

        // Scaled by bass volume times 3, so controller forces vanish when the bass volume is zero.
        curCube.velocity += (leftForce + rightForce) * (audio.bassVol * 3);
        // Position moves with the velocity before it is clamped and damped, so this frame's step
        // uses the unclamped speed.
        curCube.position += curCube.velocity * ts;

        if (Vector3.Magnitude(curCube.velocity) > maxVelocity)
        {
            curCube.velocity = Vector3.Normalize(curCube.velocity) * maxVelocity;
        }

        curCube.velocity *= dampening;

        var velocityNormal = curCube.velocity.normalized;
        // Maps each direction component from -1..1 to 0..1. Moving along +x gives (1, 0.5, 0.5);
        // its magnitude of about 1.22 exceeds 0.8, so red flips and the result is (0, 0.5, 0.5).
        Color tempCol = new Color(velocityNormal.x*.5f + .5f,
            velocityNormal.y*.5f+.5f, velocityNormal.z*.5f+.5f, 1);

        if(Vector3.Magnitude(new Vector3(tempCol.r, tempCol.g, tempCol.b)) > .8f)
        {
            tempCol.r = 1 - tempCol.r;
        }
        
        // A cube with zero velocity keeps its previous color.
        if(Vector3.Magnitude(curCube.velocity) != 0f)
        {
            curCube.color = tempCol;
        }
        
        // Lerp clamps avgVol to 0..1, so size stays within minSize..maxSize.
        curCube.scale = Vector3.one * Mathf.Lerp(minSize, maxSize, audio.avgVol);

        // A flag is set only when the cube is within range and the flag is clear; otherwise it is
        // cleared. Update clears the flags it counts, so a cube that stays in range sets its flag
        // again on each frame.
        if (Vector3.Magnitude(curCube.position - rightCtrlPos) < hapticProximity && !curCubeExtra.proxToggleR)
        {
            curCubeExtra.proxToggleR = true;
        }
        else
        {
            curCubeExtra.proxToggleR = false;
        }

        if (Vector3.Magnitude(curCube.position - leftCtrlPos) < hapticProximity && !curCubeExtra.proxToggleL)
        {
            curCubeExtra.proxToggleL = true;
        }
        else
        {
            curCubeExtra.proxToggleL = false;
        }
    }

}
