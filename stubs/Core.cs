namespace Core { /// <summary>Stand-in for the engine's core namespace, which the mod imports.</summary>
internal static class CoreMarker { } }
