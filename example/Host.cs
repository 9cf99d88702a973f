// Plays the host's part, as BepInEx and the game do: the preloader patches the game assembly
// before anything loads it.
using System.IO;
using System.Runtime.Loader;
using Mono.Cecil;
using PandoraCompatPatcher;

public static class Host
{
    public static void Preload(string gameDir)
    {
        Patcher.Initialize();
        foreach (string dll in Patcher.TargetDLLs)
        {
            using AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(Path.Combine(gameDir, dll));
            Patcher.Patch(assembly);
            var image = new MemoryStream();
            assembly.Write(image);
            image.Position = 0;
            // The patched image takes the game assembly's name in the default context, so every
            // later reference to it binds here.
            AssemblyLoadContext.Default.LoadFromStream(image);
        }
    }
}
