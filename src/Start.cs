using System.Reflection;
using System.Resources;
using VelbeNo;

namespace TORVATRA_Printer {
    // The main assembly's start: hands its resources and version to Program, then runs it.
    public static class Start {
        [System.STAThread]
        public static void Main(string[] args) {
            Assembly main_assembly = typeof(Start).Assembly;
            Program.SetResourceManager(new ResourceManager("PrintUpload.Resources", main_assembly));
            Program.SetMainAssemblyVersionString(main_assembly.GetName().Version.ToString());
            Program.Main(args);
        }
    }
}
