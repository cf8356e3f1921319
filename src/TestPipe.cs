/*
 * Records the right controller's pose every frame into a growing list and draws it as lines from a
 * structured buffer, while this object drifts forward and spins. Every frame after the first adds
 * two copies of the new sample.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

public class TestPipe : MonoBehaviour {

	// Use this for initialization
	void Start () {
        data = new List<PipeData>();
        speeds = new List<Vector3>();
        buffer = new ComputeBuffer(65535, 60);
	}
	
	// Update is called once per frame
	void Update () {
        PipeData newData = new PipeData();
        newData.color = Color.Lerp(Color.red, Color.cyan, Mathf.Sin(Time.time * .5f) * .5f + .5f);
        newData.position = ViveInput.Right.Position;
        // The step is zero on the first sample or when the controller has not moved, and then the
        // rotation uses the controller's forward instead.
        Vector3 step = data.Count>0?ViveInput.Right.Position - data[data.Count - 1].position:Vector3.zero;
        newData.rotation = Q2V(Quaternion.LookRotation(Vector3.Magnitude(step) > 0?step:ViveInput.Right.Forward, ViveInput.Right.Up));
        newData.time = Time.time;
        newData.speed = ViveInput.Right.Velocity * .4f;

        data.Add(newData);

        // Counts run 1, 3, 5 and so on, and the duplicate yields pairs (e0,e1), (e1,e2)… for line
        // topology.
        if (data.Count % 2 == 0)
        {
            data.Add(newData);
        }

        buffer.Release();
        // Recreated each frame to fit data.Count; stride 60 must equal PipeData's size.
        buffer = new ComputeBuffer(data.Count, 60);

        transform.position += transform.forward * Time.deltaTime;
        transform.Rotate(new Vector3(13 * Time.deltaTime, -10 * Time.deltaTime, 20 * Time.deltaTime));
	}

    void OnRenderObject()
    {

        buffer.SetData(data.ToArray());

        mat.SetPass(0);
        mat.SetBuffer("bufferPoints", buffer);
        Graphics.DrawProcedural(MeshTopology.Lines, buffer.count);
    }

    void OnDestroy()
    {
        buffer.Release();
        buffer.Dispose();
    }
    Vector4 Q2V(Quaternion input)
    {
        return new Vector4(input.x, input.y, input.z, input.w);
    }
    ComputeBuffer buffer;
    List<PipeData> data;
    
    List<Vector3> speeds;
    Color tempCol = Color.red;
    public Material mat;
}
