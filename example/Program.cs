// Does the BepInEx preloader's part: reads each target assembly found in MANAGED with Mono.Cecil,
// hands it to the patcher and writes the result under the same name into OUTPUT.
using System.IO;
using Mono.Cecil;

namespace SelreRen.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Directory.CreateDirectory(args[1]);
            foreach (var name in Patcher.TargetDLLs)
            {
                var path = Path.Combine(args[0], name);
                if (!File.Exists(path))
                {
                    continue;
                }

                using (var assembly = AssemblyDefinition.ReadAssembly(path))
                {
                    Patcher.Patch(assembly);
                    assembly.Write(Path.Combine(args[1], name));
                }
            }
        }
    }
}
