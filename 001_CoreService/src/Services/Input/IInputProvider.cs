using CoreService.Models;

namespace CoreService.Services.Input;

/// <summary>
/// A physical controller that the input pipeline polls for its current frame.
/// </summary>
public interface IInputProvider : IDisposable
{
    string Id { get; }
    string Name { get; }
    bool HasMotion { get; }
    vController Poll();
}
