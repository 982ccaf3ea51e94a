// Stand-in for Windows' radio: its state comes from the world file.
namespace Windows.Devices.Radios;

public enum RadioState
{
    Unknown,
    On,
    Off,
    Disabled,
}

public sealed class Radio
{
    internal Radio(RadioState state) => State = state;

    public RadioState State { get; }
}
