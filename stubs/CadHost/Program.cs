// Stand-in for the CAD road-design program, which can't be had here: like it, it loads the
// subassembly's DLL (first argument), creates the type named by the second argument and calls
// its methods by reflection. The template it ships beside itself is a stand-in too.
using System;
using System.Reflection;

class Program
{
    static void Main(string[] args)
    {
        Type type = Assembly.LoadFrom(args[0]).GetType(args[1], true);
        object subassembly = Activator.CreateInstance(type);
        foreach (string name in new[] { "GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw" })
            type.GetMethod(name).Invoke(subassembly, null);
    }
}
