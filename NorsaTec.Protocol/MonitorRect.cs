/*
 * Holds a device name together with an X, Y position and a width and height.
 */
namespace NorsaTec.Protocol;

public readonly record struct MonitorRect(string DeviceName, int X, int Y, int Width, int Height);
