// Plain stand-in for the proxy template that the host program keeps beside its executable.
using System;

namespace Autodesk.SubassemblyComposer.CivilRuntime
{
    // Each call prints the filled-in names, so a run shows the substitution and that the call reached the proxy
    public class %SubassemblyClassName_Proxy%
    {
        public void Draw()
        {
            Console.WriteLine("Draw: %SubassemblyClassName_Proxy%, %XamlFileName_Proxy%, %Version_Proxy%");
        }

        public void GetLogicalNames()
        {
            Console.WriteLine("GetLogicalNames: %SubassemblyClassName_Proxy%, %XamlFileName_Proxy%, %Version_Proxy%");
        }

        public void GetInputParameters()
        {
            Console.WriteLine("GetInputParameters: %SubassemblyClassName_Proxy%, %XamlFileName_Proxy%, %Version_Proxy%");
        }

        public void GetOutputParameters()
        {
            Console.WriteLine("GetOutputParameters: %SubassemblyClassName_Proxy%, %XamlFileName_Proxy%, %Version_Proxy%");
        }
    }
}
