// Stand-in for the mod loader's attributes (StarMap.API): they mark the mod class and its lifecycle methods.
using System;

namespace StarMap.API;

[AttributeUsage(AttributeTargets.Class)] public sealed class StarMapModAttribute : Attribute { }
[AttributeUsage(AttributeTargets.Method)] public sealed class StarMapBeforeMainAttribute : Attribute { }
[AttributeUsage(AttributeTargets.Method)] public sealed class StarMapAllModsLoadedAttribute : Attribute { }
[AttributeUsage(AttributeTargets.Method)] public sealed class StarMapAfterGuiAttribute : Attribute { }
[AttributeUsage(AttributeTargets.Method)] public sealed class StarMapUnloadAttribute : Attribute { }
