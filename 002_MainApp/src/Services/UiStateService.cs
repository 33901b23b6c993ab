/*
 * Keeps three nullable id strings in static properties shared across the whole app.
 */
namespace MainApp.Services
{
    public static class UiStateService
    {
        public static string? LastGamepadId { get; set; }
        public static string? LastGyroId { get; set; }
        public static string? LastAccelId { get; set; }
    }
}
