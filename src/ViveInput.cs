using UnityEngine;

/// <summary>
/// Reads the headset and both controllers from the VR runtime each frame, so every script sees one
/// state a frame; the scene runs it before the others.
/// </summary>
public class ViveInput : MonoBehaviour {

    public static Device HMD, Left, Right;

    /// <summary>
    /// One tracked device's pose and buttons as of this frame.
    /// </summary>
    public class Device
    {
        public Vector3 Position, Velocity, Forward, Up;
        public float TriggerAxis;
        public ButtonSet Buttons = new ButtonSet();
        bool tracked;

        public void Read(string device)
        {
            ViveHeadset.DeviceState state = ViveHeadset.State(device);
            // Zero on the first frame, which has no earlier position.
            Velocity = tracked ? (state.position - Position) / Time.deltaTime : Vector3.zero;
            tracked = true;
            Position = state.position;
            Forward = state.rotation * Vector3.forward;
            Up = state.rotation * Vector3.up;
            TriggerAxis = state.trigger;
            Buttons.Grip = Next(Buttons.Grip, state.grip);
            Buttons.Menu = Next(Buttons.Menu, state.menu);
        }
    }

    public class ButtonSet
    {
        public ButtonState Grip, Menu;
    }

    void Start()
    {
        HMD = new Device();
        Left = new Device();
        Right = new Device();
    }

    void Update()
    {
        HMD.Read("hmd");
        Left.Read("left");
        Right.Read("right");
    }

    static ButtonState Next(ButtonState last, bool held)
    {
        if (!held)
        {
            return ButtonState.None;
        }
        return last == ButtonState.None ? ButtonState.PressDown : ButtonState.Pressed;
    }

    /// <summary>
    /// Sends a haptic pulse to the left controller, on the 0..3999 microsecond scale.
    /// </summary>
    public static void SendVibrationLeft(ushort microseconds)
    {
        ViveHeadset.Pulse("left", microseconds);
    }

    public static void SendVibrationRight(ushort microseconds)
    {
        ViveHeadset.Pulse("right", microseconds);
    }
}
