// Plays the host's part, as BepInEx and the game do: the preloader patches the game assembly
// before anything loads it, and the chainloader starts the plugins.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx;
using Mono.Cecil;
using PandoraCompatPatcher;
using UnityEngine;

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

    // Every plugin assembly is loaded before any plugin starts, so a plugin finds the others'
    // types by name; plugins then start in the order given.
    public static void StartPlugins(params string[] assemblyNames)
    {
        var manager = new GameObject("BepInEx_Manager");
        foreach (Type plugin in assemblyNames.Select(Assembly.Load).ToArray().SelectMany(a => a.GetTypes()).Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin))))
        {
            manager.AddComponent(plugin);
        }
    }
}
