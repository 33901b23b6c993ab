/*
 * Plain settable data record describing one gamepad: its index, activity flag and a name that
 * starts empty rather than null.
 */
namespace CoreService.Hardware
{
    public class GamepadInfo
    {
        public int Index { get; set; }
        public bool IsActive { get; set; }
        public string Name { get; set; } = "";
    }
}
