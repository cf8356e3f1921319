using UnityEngine;

/// <summary>
/// Sits on each controller object and holds the force that MakeCubes reports for it each frame.
/// </summary>
public class Controller : MonoBehaviour {

    public float value;
}
