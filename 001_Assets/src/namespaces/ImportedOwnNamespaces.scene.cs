// An own namespace that the ruler's two-object mode files import but call nothing of (see ImportedOwnNamespaces.cs).
namespace CompleteBuildingInterop { internal static class NamespaceMarker { } }
