/*
 * Plain data holder pairing a gamepad's name and index with an active flag.
 */
namespace OverlayApp.Models;

public class GamepadInfo
{
    public string Name { get; set; } = "";
    public int Index { get; set; }
    public bool IsActive { get; set; }
}
