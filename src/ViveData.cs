using UnityEngine;

/// <summary>
/// Holds the play area data shared across the scene.
/// </summary>
public class ViveData
{
    /// <summary>
    /// Static, so one value is shared scene-wide and stays null until assigned.
    /// </summary>
    public static ChaperoneData Chaperone;
}
