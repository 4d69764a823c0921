// Stand-in for the engine's GLFW bindings (Brutal.GlfwApi): the key action the mod's staging input names.
namespace Brutal.GlfwApi;

public enum GlfwKeyAction { Release, Press, Repeat }
