// An own namespace that the video tracks' state machine (TrackingStateMachine.cs) imports but calls nothing of (see ImportedOwnNamespaces.cs).
namespace vib.aux { internal static class NamespaceMarker { } }
