// Stand-ins for namespaces the game only imports (I2 Localization, ArabicSupport, SimpleJSON, Prime31's P31RestKit,
// Ixos): nothing in them is called. A namespace exists in a library only through a type, hence the markers;
// I2.Loc.Logger is the type that ChatService aliases.
namespace I2.Loc { public static class Logger { } }
namespace ArabicSupport { internal static class NamespaceMarker { } }
namespace SimpleJSON { internal static class NamespaceMarker { } }
namespace P31RestKit { internal static class NamespaceMarker { } }
namespace Ixos { internal static class NamespaceMarker { } }
