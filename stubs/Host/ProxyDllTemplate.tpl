// Stand-in for the CAD host's proxy template, which is not rebuilt here. The plug-in fills the
// three placeholders and compiles it; each entry point prints one line with the filled values.
namespace Autodesk.SubassemblyComposer.CivilRuntime
{
    public class %SubassemblyClassName_Proxy%
    {
        static void Print(string method)
        {
            System.Console.WriteLine(method + " %SubassemblyClassName_Proxy% %XamlFileName_Proxy%.xaml %Version_Proxy%");
        }

        public void Draw() { Print("Draw"); }
        public void GetLogicalNames() { Print("GetLogicalNames"); }
        public void GetInputParameters() { Print("GetInputParameters"); }
        public void GetOutputParameters() { Print("GetOutputParameters"); }
    }
}
