// Stand-in for outside libraries that 001 names only in `using` lines (no member of them is called):
// DG.Tweening (ListViewBuilder, ListViewBuilder2), EasingCore (TabScreen), AnimationOrTween (StatusAnimator),
// ExitGames.Client.Photon (aux.UnityHelpers), InControl (SuperTopToolbar), Mono.Xml and LZ4s (SceneBuilder2),
// SimpleJSON (RulerNormalsMode, RulerTwoObjMode). Each namespace holds one internal marker type so it exists.
namespace DG.Tweening { internal static class NamespaceMarker { } }
namespace EasingCore { internal static class NamespaceMarker { } }
namespace AnimationOrTween { internal static class NamespaceMarker { } }
namespace ExitGames.Client.Photon { internal static class NamespaceMarker { } }
namespace InControl { internal static class NamespaceMarker { } }
namespace Mono.Xml { internal static class NamespaceMarker { } }
namespace LZ4s { internal static class NamespaceMarker { } }
namespace SimpleJSON { internal static class NamespaceMarker { } }
// Amazon.CognitoIdentity (AWSSDK.CognitoIdentity is not served): SceneBuilder2 imports it, calls none of its members.
namespace Amazon.CognitoIdentity { internal static class NamespaceMarker { } }
namespace Amazon.CognitoIdentity.Model { internal static class NamespaceMarker { } }
