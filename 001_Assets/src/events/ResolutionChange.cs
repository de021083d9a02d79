/// <summary>
/// Sent (Events.CallSync) when the screen resolution has changed, so that layouts rearrange.
/// </summary>
public class ResolutionChange : EventBase<ResolutionChange>
{
}
