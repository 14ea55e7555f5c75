/*
 * Per-stick flags to invert the X or Y axis or swap the two.
 */
namespace DirectInputToXInput;

public class StickSettings
{
    public bool InvertX { get; set; }
    public bool InvertY { get; set; }
    public bool SwapXY { get; set; }
}
