// Stand-in for Civil 3D: loads the Palisade subassembly and makes the host's calls, nothing more.
using System;

internal class CivilHost
{
    private static void Main()
    {
        Type type = Type.GetType("Subassembly.Palisade, Palisade_C", true);
        object subassembly = Activator.CreateInstance(type, true);
        foreach (string method in new[] { "GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw" })
        {
            type.GetMethod(method).Invoke(subassembly, null);
        }
    }
}
