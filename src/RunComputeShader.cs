using UnityEngine;

public class RunComputeShader : MonoBehaviour {

	// Use this for initialization
	void Start () {
		RunShader();
	}
	
	// Update is called once per frame
	void Update () {
	
	}

    /// <summary>
    /// Builds a 256x256 random-write texture suitable as a compute shader output target.
    /// </summary>
    void RunShader() {
        int kernel = shader.FindKernel("CSMain");

        RenderTexture tex = new RenderTexture(256, 256, 24);
        tex.enableRandomWrite = true;
        tex.Create();
    }
    public ComputeShader shader;
}
