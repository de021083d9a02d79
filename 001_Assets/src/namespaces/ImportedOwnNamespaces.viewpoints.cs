// The product's own ui.info namespace: ViewPointsListBuilder aliases its Job and Log types (ij, il) and the
// namespace (ik) but calls nothing of them, so each is a marker type (see ImportedOwnNamespaces.cs).
namespace ui.info { internal static class Job { } internal static class Log { } }
