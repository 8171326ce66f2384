namespace FiscalTests
{
    internal static class Solution
    {
        /// <summary>The checkout's root: the folder holding Fiscal.sln, found upwards from the test binaries.</summary>
        public static string Root
        {
            get
            {
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Fiscal.sln")))
                    dir = dir.Parent;
                return dir?.FullName ?? throw new DirectoryNotFoundException("Fiscal.sln");
            }
        }
    }
}
