using System;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ROR_O.patches;

// Shared parts of the transpilers that turn GetComponent<T>() calls into cached lookups.
internal static class OptimizeGetComponentPatchTools
{
    internal static MethodInfo MakeGameObjectGetComponentMethod(Type componentType) =>
        MakeGetComponentMethod(typeof(GameObject), componentType);

    internal static MethodInfo MakeComponentGetComponentMethod(Type componentType) =>
        MakeGetComponentMethod(typeof(Component), componentType);

    // The generic GetComponent<T>() without parameters, not GetComponent(Type).
    private static MethodInfo MakeGetComponentMethod(Type owner, Type componentType) =>
        AccessTools.FirstMethod(owner, method => method.Name == nameof(GameObject.GetComponent)
                                                 && method.IsGenericMethodDefinition
                                                 && method.GetParameters().Length == 0)
            .MakeGenericMethod(componentType);

    // The cached lookups are static and take the receiver as their one argument, so a plain call
    // leaves the stack as the instance call did.
    internal static bool ReplaceCall(CodeInstruction instruction, MethodInfo from, MethodInfo to)
    {
        if (!instruction.Calls(from)) return false;
        instruction.opcode = OpCodes.Call;
        instruction.operand = to;
        return true;
    }
}
