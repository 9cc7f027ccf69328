// Stand-in for Civil 3D's ProxyDllTemplate.tpl: the runtime class that the proxy compiles and calls.
namespace Autodesk.SubassemblyComposer.CivilRuntime
{
    public class %SubassemblyClassName_Proxy%
    {
        public void Draw() { Write("Draw"); }
        public void GetLogicalNames() { Write("GetLogicalNames"); }
        public void GetInputParameters() { Write("GetInputParameters"); }
        public void GetOutputParameters() { Write("GetOutputParameters"); }

        private static void Write(string method)
        {
            System.Console.WriteLine(method + " %XamlFileName_Proxy%.xaml %Version_Proxy%");
        }
    }
}
