/*
 * Six axis directions, each axis split into up and down.
 */
using Godot;
namespace AxisEnum
{
    public enum Axis
    {
        XUp,
        XDown,
        YUp,
        YDown,
        ZUp,
        ZDown
    }
}
