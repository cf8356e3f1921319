using UnityEngine;

/// <summary>
/// Keeps a reflection probe at the headset while its capture box stays anchored at a fixed world
/// point.
/// </summary>
public class ReflectionProbeFollow : MonoBehaviour {
    
    ReflectionProbe probe;
	// Use this for initialization
	void Start () {
        probe = GetComponent<ReflectionProbe>();
	}
	
	// Update is called once per frame
	void Update () {
        probe.transform.position = ViveInput.HMD.Position;
        // Center is relative to the probe, so subtracting the probe position pins the box at world
        // (0, 2.5, 0).
        probe.center = new Vector3(0, 2.5f, 0) - ViveInput.HMD.Position;
	}
}
