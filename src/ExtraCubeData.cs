/// <summary>
/// CPU-only state of a CPU particle: whether it came within haptic range of the left or right
/// controller since the last haptic count.
/// </summary>
public struct ExtraCubeData {
    public bool proxToggleL;
    public bool proxToggleR;
}
