/// <summary>
/// A button over frames: PressDown on the first frame it is held, Pressed on the frames after,
/// None while it is not held.
/// </summary>
public enum ButtonState {
    None,
    PressDown,
    Pressed
}
