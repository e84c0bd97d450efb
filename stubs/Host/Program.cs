// Stand-in for the CAD host program, which is not rebuilt here. It does the host's part alone:
// loads the plug-in assembly, creates the subassembly class by reflection and calls its entry points.
using System;
using System.Reflection;

namespace Host
{
    static class Program
    {
        // args: the plug-in assembly's path and the class's full name, as the host's tool catalog names them.
        static void Main(string[] args)
        {
            Assembly plugin = Assembly.LoadFrom(args[0]);
            Type subassemblyType = plugin.GetType(args[1], true);
            object subassembly = Activator.CreateInstance(subassemblyType);
            foreach (string entryPoint in new[] { "GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw" })
                subassemblyType.GetMethod(entryPoint).Invoke(subassembly, null);
        }
    }
}
