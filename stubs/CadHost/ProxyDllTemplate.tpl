// Stand-in for the proxy template that lies in the CAD program's folder: each call says which
// method reached the proxy, with the values swapped in for the placeholders.
using System;

namespace Autodesk.SubassemblyComposer.CivilRuntime
{
    public class %SubassemblyClassName_Proxy%
    {
        const string Values = "%SubassemblyClassName_Proxy% from %XamlFileName_Proxy%.xaml, version %Version_Proxy%";

        public %SubassemblyClassName_Proxy%()
        {
        }

        public void Draw() { Console.WriteLine("Draw: " + Values); }

        public void GetLogicalNames() { Console.WriteLine("GetLogicalNames: " + Values); }

        public void GetInputParameters() { Console.WriteLine("GetInputParameters: " + Values); }

        public void GetOutputParameters() { Console.WriteLine("GetOutputParameters: " + Values); }
    }
}
