// Stand-in for Box3d: the game imports the namespace Box3d.Runtime (AxeTool.cs) but uses nothing from it.
// A namespace exists only if it holds a type, so this placeholder is all there is. Not part of the library's API.
namespace Box3d.Runtime
{
    public static class RuntimeNamespace
    {
    }
}
