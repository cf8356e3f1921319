using UnityEngine;

public class StaticFPS : MonoBehaviour {

    /// <summary>
    /// Fixed simulation rate used as the timestep instead of measured frame time; 90 gives about
    /// 0.0111 seconds per step.
    /// </summary>
    public static float frameRate = 90f;

	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}
}
