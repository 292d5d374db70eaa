/*
 * Fixed project names shown after "all projects" in the filter.
 */
namespace DorviVex.Launcher.Views
{
    public static class Projekte
    {
        public static readonly string[] Namen = { "DorviVex", "Bremen-Nord", "Bremen-Süd", "JalbeRo" };
    }
}
