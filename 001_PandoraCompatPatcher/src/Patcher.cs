/*
 * Gives types in Assembly-CSharp.dll shorter method overloads, each forwarding to an existing
 * longer overload with a constant final argument, and makes Harmony's name-only method lookup
 * still resolve to those existing overloads. Patch uses Mono.Cecil to add one overload to EnemyAI
 * and two to GameNetcodeStuff.PlayerControllerB. Each addition is skipped if the shorter overload
 * already exists or the longer one is missing. Initialize installs a prefix on two AccessTools
 * lookup methods, because the added overloads would otherwise make a lookup by name alone match
 * two methods. The name/arity table in DisambiguatePrefix must stay in step with the three Add
 * methods.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MethodAttributes = Mono.Cecil.MethodAttributes;
using ParameterAttributes = Mono.Cecil.ParameterAttributes;

namespace PandoraCompatPatcher
{
    public static class Patcher
    {
        /// <summary>
        /// Only this one assembly is named, so it is the one whose definition Patch rewrites.
        /// </summary>
        public static IEnumerable<string> TargetDLLs
        {
            get
            {
                yield return "Assembly-CSharp.dll";
            }
        }

        public static void Initialize()
        {
            try
            {
                Harmony harmony = new Harmony("com.dalririo.pandoracompatpatcher");
                // DisambiguatePrefix is private static, so NonPublic is needed to find it by name.
                var destructiveDisambiguatePrefix = new HarmonyMethod(typeof(Patcher)
                    .GetMethod("DisambiguatePrefix", BindingFlags.Static | BindingFlags.NonPublic));

                // The signature is matched exactly as (Type, string, Type[], Type[]), so an
                // AccessTools without this overload yields null and is left unpatched.
                var declaredMethodMethod = typeof(AccessTools).GetMethod("DeclaredMethod", 
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, 
                    new Type[] { typeof(Type), typeof(string), typeof(Type[]), typeof(Type[]) }, null);
                if (declaredMethodMethod != null) harmony.Patch(declaredMethodMethod, prefix: destructiveDisambiguatePrefix);

                var methodMethod = typeof(AccessTools).GetMethod("Method", 
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, 
                    new Type[] { typeof(Type), typeof(string), typeof(Type[]), typeof(Type[]) }, null);
                if (methodMethod != null) harmony.Patch(methodMethod, prefix: destructiveDisambiguatePrefix);
            }
            catch (Exception ex)
            {
                // Any failure is only written to the console, and no exception leaves Initialize.
                Console.WriteLine("[PandoraCompatPatcher] Warning in Initialize: " + ex);
            }
        }

        /// <summary>
        /// Harmony binds type, name, parameters and generics to the patched method's arguments by
        /// parameter name, so these names must not change. Setting __result and returning false
        /// skips the original lookup. For example, AccessTools.Method(PlayerControllerB type,
        /// "KillPlayer") with null parameters gets arity 6 and returns the original six-parameter
        /// method rather than the added five-parameter one.
        /// </summary>
        private static bool DisambiguatePrefix(Type type, string name, Type[] parameters, Type[] generics, ref MethodInfo __result)
        {
            // Only step in when the caller gave no parameter types
            if (parameters == null && type != null && name != null)
            {
                // Arity is the parameter count of each method's original overload. Any other name
                // or type leaves it null, and the original lookup runs.
                int? arity = null;
                if (name == "EnableEnemyMesh" && type.FullName == "EnemyAI") arity = 3;
                else if (name == "KillPlayer" && type.FullName == "GameNetcodeStuff.PlayerControllerB") arity = 6;
                else if (name == "HasLineOfSightToPosition" && type.FullName == "GameNetcodeStuff.PlayerControllerB") arity = 5;

                if (arity.HasValue)
                {
                    // DeclaredOnly and Instance leave out inherited and static methods. If no
                    // method has the wanted count, control falls through and the original lookup
                    // runs.
                    var methods = type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                    foreach (var m in methods)
                    {
                        if (m.Name == name && m.GetParameters().Length == arity.Value)
                        {
                            __result = m;
                            return false; // Skip original to prevent match ambiguous exception
                        }
                    }
                }
            }
            return true;
        }

        public static void Patch(AssemblyDefinition assembly)
        {
            ModuleDefinition mod = assembly.MainModule;

            // Add EnableEnemyMesh(bool, bool) to EnemyAI by delegating to the 3-argument method
            TypeDefinition enemyAIType = mod.GetType("EnemyAI");
            // A module without the type is left untouched rather than failing.
            if (enemyAIType is not null)
            {
                AddEnableEnemyMeshOverload(mod, enemyAIType);
            }

            // Add overloads to PlayerControllerB
            TypeDefinition pcbType = mod.GetType("GameNetcodeStuff.PlayerControllerB");
            if (pcbType is not null)
            {
                AddKillPlayerOverload(mod, pcbType);
                AddHasLineOfSightOverload(mod, pcbType);
            }
        }

        /// <summary>
        /// This check makes the method safe to run again: a second run finds the two-argument
        /// overload already present and adds nothing.
        /// </summary>
        private static void AddEnableEnemyMeshOverload(ModuleDefinition mod, TypeDefinition enemyAI)
        {
            bool has2ArgOverload = enemyAI.Methods.Any(m =>
                m.Name == "EnableEnemyMesh" && m.Parameters.Count == 2);
            if (has2ArgOverload) return;

            MethodDefinition target3ArgMethod = enemyAI.Methods.FirstOrDefault(m =>
                m.Name == "EnableEnemyMesh" && m.Parameters.Count == 3);
            if (target3ArgMethod is null) return;

            // Unlike the two PlayerControllerB overloads, this one is marked Virtual.
            MethodDefinition syntheticMethod = new(
                "EnableEnemyMesh",
                MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig,
                mod.TypeSystem.Void);

            // The parameter types are copied from the target's first two parameters, so the
            // forwarded arguments match the target's signature.
            syntheticMethod.Parameters.Add(new ParameterDefinition("enable", ParameterAttributes.None, target3ArgMethod.Parameters[0].ParameterType));
            syntheticMethod.Parameters.Add(new ParameterDefinition("overrideDoNotSet", ParameterAttributes.None, target3ArgMethod.Parameters[1].ParameterType));

            ILProcessor il = syntheticMethod.Body.GetILProcessor();
            // Ldarg.0 (this)
            il.Emit(OpCodes.Ldarg_0);
            // Ldarg.1 (enable)
            il.Emit(OpCodes.Ldarg_1);
            // Ldarg.2 (overrideDoNotSet)
            il.Emit(OpCodes.Ldarg_2);
            // Ldc.i4.0 (third argument = false)
            il.Emit(OpCodes.Ldc_I4_0);
            // Call instance EnableEnemyMesh(bool, bool, bool)
            il.Emit(OpCodes.Callvirt, target3ArgMethod);
            // Ret
            il.Emit(OpCodes.Ret);

            // The method is attached to the type only after its body is fully emitted.
            enemyAI.Methods.Add(syntheticMethod);
        }

        /// <summary>
        /// This follows the same pattern as the EnemyAI method, with five of KillPlayer's six
        /// parameters.
        /// </summary>
        private static void AddKillPlayerOverload(ModuleDefinition mod, TypeDefinition pcb)
        {
            bool has5ArgOverload = pcb.Methods.Any(m =>
                m.Name == "KillPlayer" && m.Parameters.Count == 5);
            if (has5ArgOverload) return;

            MethodDefinition target6ArgMethod = pcb.Methods.FirstOrDefault(m =>
                m.Name == "KillPlayer" && m.Parameters.Count == 6);
            if (target6ArgMethod is null) return;

            MethodDefinition syntheticMethod = new(
                "KillPlayer",
                MethodAttributes.Public | MethodAttributes.HideBySig,
                mod.TypeSystem.Void);

            // Parameter names and types are copied from the target's first five parameters, so the
            // overload's parameters read like the original's.
            for (int i = 0; i < 5; i++)
            {
                syntheticMethod.Parameters.Add(new ParameterDefinition(target6ArgMethod.Parameters[i].Name, ParameterAttributes.None, target6ArgMethod.Parameters[i].ParameterType));
            }

            ILProcessor il = syntheticMethod.Body.GetILProcessor();
            // Ldarg.0 (this)
            il.Emit(OpCodes.Ldarg_0);
            // Ldarg.1 .. Ldarg.3
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldarg_2);
            // Ldarg_3 is the last short-form load. Argument 0 is this, so Parameters[3] is
            // argument index 4 and Parameters[4] is index 5, and these must be loaded with
            // Ldarg_S.
            il.Emit(OpCodes.Ldarg_3);
            // Ldarg.S 4
            il.Emit(OpCodes.Ldarg_S, syntheticMethod.Parameters[3]);
            // Ldarg.S 5
            il.Emit(OpCodes.Ldarg_S, syntheticMethod.Parameters[4]);
            // Ldc.i4.0 (sixth argument = false)
            il.Emit(OpCodes.Ldc_I4_0);
            // Call instance KillPlayer with six arguments
            il.Emit(OpCodes.Callvirt, target6ArgMethod);
            // Ret
            il.Emit(OpCodes.Ret);

            pcb.Methods.Add(syntheticMethod);
        }

        /// <summary>
        /// Unlike the other two overloads, this one returns Boolean. Ret hands back the bool left
        /// on the stack by the forwarded call.
        /// </summary>
        private static void AddHasLineOfSightOverload(ModuleDefinition mod, TypeDefinition pcb)
        {
            bool has4ArgOverload = pcb.Methods.Any(m =>
                m.Name == "HasLineOfSightToPosition" && m.Parameters.Count == 4);
            if (has4ArgOverload) return;

            MethodDefinition target5ArgMethod = pcb.Methods.FirstOrDefault(m =>
                m.Name == "HasLineOfSightToPosition" && m.Parameters.Count == 5);
            if (target5ArgMethod is null) return;

            MethodDefinition syntheticMethod = new(
                "HasLineOfSightToPosition",
                MethodAttributes.Public | MethodAttributes.HideBySig,
                mod.TypeSystem.Boolean);

            // Four parameters are copied, so the forwarded call's fifth argument is the constant
            // loaded below.
            for (int i = 0; i < 4; i++)
            {
                syntheticMethod.Parameters.Add(new ParameterDefinition(target5ArgMethod.Parameters[i].Name, ParameterAttributes.None, target5ArgMethod.Parameters[i].ParameterType));
            }

            ILProcessor il = syntheticMethod.Body.GetILProcessor();
            // Ldarg.0 (this)
            il.Emit(OpCodes.Ldarg_0);
            // Ldarg.1 .. Ldarg.3
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldarg_2);
            il.Emit(OpCodes.Ldarg_3);
            // Ldarg.S 4
            il.Emit(OpCodes.Ldarg_S, syntheticMethod.Parameters[3]);
            // Ldc.i4.m1 (fifth argument = -1)
            il.Emit(OpCodes.Ldc_I4_M1);
            // Call instance HasLineOfSightToPosition with five arguments
            il.Emit(OpCodes.Callvirt, target5ArgMethod);
            // Ret
            il.Emit(OpCodes.Ret);

            // The method is added last, after the check at the top has confirmed that no
            // four-parameter overload exists.
            pcb.Methods.Add(syntheticMethod);
        }
    }
}
