// Stand-in for the LibreHardwareMonitor sensor library (not served by any package registry here).
// Only the members CoreService's HardwareController calls. The Computer finds no hardware, so every
// sensor sweep comes back empty and the callers fall back to their other sources.
namespace LibreHardwareMonitor.Hardware;

public enum HardwareType { Cpu, GpuNvidia, GpuAmd, Battery }

public enum SensorType { Temperature, Load, Power, Clock, Energy, Voltage, Level, Fan, Control }

public interface IParameter { }

public interface ISensor
{
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
}

public interface IVisitor
{
    void VisitComputer(IComputer computer);
    void VisitHardware(IHardware hardware);
    void VisitSensor(ISensor sensor);
    void VisitParameter(IParameter parameter);
}

public interface IHardware
{
    string Name { get; }
    HardwareType HardwareType { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
    void Accept(IVisitor visitor);
}

public interface IComputer
{
    void Traverse(IVisitor visitor);
}

public class Computer : IComputer
{
    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsControllerEnabled { get; set; }
    public bool IsBatteryEnabled { get; set; }
    public bool IsNetworkEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }

    public IList<IHardware> Hardware { get; } = new List<IHardware>();

    public void Open() { }
    public void Close() { }

    public void Accept(IVisitor visitor) => visitor.VisitComputer(this);

    public void Traverse(IVisitor visitor)
    {
        foreach (var hardware in Hardware) hardware.Accept(visitor);
    }
}
