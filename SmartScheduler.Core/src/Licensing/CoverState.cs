namespace SmartScheduler.Core.Licensing;

/// <summary>Smart Cover notice state. Informational only: it never blocks a run.</summary>
public enum CoverState
{
    None,
    ExpiringSoon,
    Expired,
}
