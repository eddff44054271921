using System;

namespace Example
{
    // Does the host program's part: the class is internal, so it is found by name and called through reflection
    internal static class Program
    {
        private static void Main()
        {
            Type type = Type.GetType("Subassembly.Variable_Schicht, Variable_Schicht", true);
            object subassembly = Activator.CreateInstance(type);
            foreach (string name in new[] { "GetInputParameters", "GetOutputParameters", "GetLogicalNames", "Draw" })
                type.GetMethod(name).Invoke(subassembly, null);
        }
    }
}
