/*
 * Adds a public parameterless constructor to the `CompatibleNoun` class in Assembly-CSharp while
 * the assembly is loaded, but only after checking that the new constructor can be built safely.
 * `Patch` is the entry point and only logs what happened. `Apply` does the work. It first finds
 * the type's two-argument (`TerminalKeyword`, `TerminalNode`) constructor. It then checks that
 * this constructor's IL and the type's fields fit a narrow expected shape. Only after all checks
 * pass does it emit `CompatibleNoun()`, which calls that constructor with two nulls.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MethodAttributes = Mono.Cecil.MethodAttributes;

namespace SelreRen
{
    public static class Patcher
    {
        /// <summary>
        /// Names the one assembly file whose definition is passed to `Patch`.
        /// </summary>
        public static IEnumerable<string> TargetDLLs => new[] { "Assembly-CSharp.dll" };

        /// <summary>
        /// Logs the status string from `Apply`, or the exception that stopped it. No exception
        /// escapes this method.
        /// </summary>
        public static void Patch(AssemblyDefinition assembly)
        {
            try
            {
                var result = Apply(assembly);
                BepInEx.Logging.Logger
                    .CreateLogSource("SelreRen")
                    .LogInfo(result);
            }
            catch (Exception failure)
            {
                // Never throw out of the BepInEx patcher.
                BepInEx.Logging.Logger
                    .CreateLogSource("SelreRen")
                    .LogError("Compatibility shim skipped: " + failure);
            }
        }

        /// <summary>
        /// Returns a status string. Any unmet expectation throws `InvalidOperationException` before
        /// the type is changed.
        /// </summary>
        public static string Apply(AssemblyDefinition assembly)
        {
            if (assembly.Name.Name != "Assembly-CSharp")
            {
                throw new InvalidOperationException("Unexpected assembly.");
            }

            var nounType = assembly.MainModule.GetType("CompatibleNoun");
            // A missing type, a value type or an abstract class stops the patch here.
            if (nounType == null || nounType.IsValueType || nounType.IsAbstract)
            {
                throw new InvalidOperationException(
                    "CompatibleNoun is not the expected class.");
            }

            MethodDefinition sourceConstructor = null;

            foreach (var candidate in nounType.Methods)
            {
                // Static constructors (type initializers) are not candidates.
                if (!candidate.IsConstructor || candidate.IsStatic)
                {
                    continue;
                }

                // Any parameterless instance constructor ends the scan at once. A public one means
                // the patch has already been applied or is not needed, so nothing is added twice.
                // A non-public one throws, because adding a second `.ctor()` would duplicate the
                // signature.
                if (candidate.Parameters.Count == 0)
                {
                    if (!candidate.IsPublic)
                    {
                        throw new InvalidOperationException(
                            "Existing constructor is not public.");
                    }

                    return "SKIPPED: public CompatibleNoun() already exists.";
                }

                if (!candidate.IsPublic || candidate.Parameters.Count != 2)
                {
                    continue;
                }

                var first = candidate.Parameters[0].ParameterType;
                var second = candidate.Parameters[1].ParameterType;
                if (first.FullName == "TerminalKeyword" &&
                    second.FullName == "TerminalNode")
                {
                    // If a second constructor matches, the method throws rather than choosing one.
                    if (sourceConstructor != null)
                    {
                        throw new InvalidOperationException("Ambiguous constructor.");
                    }
                    sourceConstructor = candidate;
                }
            }

            if (sourceConstructor == null || !sourceConstructor.HasBody)
            {
                throw new InvalidOperationException(
                    "Expected new constructor is missing.");
            }

            // Whitelists every instruction in the source constructor. It may only load arguments,
            // call `System.Object`'s constructor, store into `CompatibleNoun`'s own fields, and
            // return. With that shape, the nulls passed in are only stored; for example `ldarg.0;
            // ldarg.1; stfld noun` stores null into `noun`.
            foreach (var instruction in sourceConstructor.Body.Instructions)
            {
                switch (instruction.OpCode.Code)
                {
                    case Code.Nop:
                    case Code.Ldarg_0:
                    case Code.Ldarg_1:
                    case Code.Ldarg_2:
                    case Code.Ldarg_S:
                    case Code.Ldarg:
                    case Code.Ret:
                        break;

                    case Code.Call:
                        var method = instruction.Operand as MethodReference;
                        if (method == null ||
                            method.FullName != "System.Void System.Object::.ctor()")
                        {
                            throw new InvalidOperationException(
                                "Unexpected constructor call: " + instruction);
                        }
                        break;

                    case Code.Stfld:
                        var field = instruction.Operand as FieldReference;
                        if (field == null ||
                            field.DeclaringType.FullName != nounType.FullName)
                        {
                            throw new InvalidOperationException(
                                "Unexpected constructor field: " + instruction);
                        }
                        break;

                    default:
                        throw new InvalidOperationException(
                            "Unsafe null-placeholder constructor: " + instruction);
                }
            }

            // A try/catch/finally region would mean the body does more than field stores, so it is
            // refused.
            if (sourceConstructor.Body.ExceptionHandlers.Count != 0)
            {
                throw new InvalidOperationException(
                    "Unexpected exception handlers.");
            }

            // Requires public, instance, non-readonly fields `noun` (`TerminalKeyword`) and
            // `result` (`TerminalNode`). This lets callers of the parameterless constructor assign
            // both fields afterward.
            foreach (var fieldName in new[] { "noun", "result" })
            {
                var found = false;
                foreach (var field in nounType.Fields)
                {
                    if (field.Name == fieldName && field.IsPublic &&
                        !field.IsStatic && !field.IsInitOnly &&
                        field.FieldType.FullName ==
                            (fieldName == "noun"
                                ? "TerminalKeyword"
                                : "TerminalNode"))
                    {
                        found = true;
                    }
                }

                if (!found)
                {
                    throw new InvalidOperationException(
                        "Legacy writable field missing: " + fieldName);
                }
            }

            // `SpecialName` and `RTSpecialName` are required for the runtime to treat `.ctor` as a
            // constructor.
            var constructor = new MethodDefinition(
                ".ctor",
                MethodAttributes.Public |
                    MethodAttributes.HideBySig |
                    MethodAttributes.SpecialName |
                    MethodAttributes.RTSpecialName,
                assembly.MainModule.TypeSystem.Void);
            constructor.HasThis = true;
            var il = constructor.Body.GetILProcessor();
            // Equivalent to `: this(null, null)`. It pushes `this` and two nulls, then chains to
            // the validated constructor.
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldnull);
            il.Emit(OpCodes.Ldnull);
            il.Emit(OpCodes.Call, sourceConstructor);
            il.Emit(OpCodes.Ret);
            // The deepest point is three items, `this` plus the two nulls, at the call.
            constructor.Body.MaxStackSize = 3;
            // This is the only change to the assembly, and it comes after every check has passed.
            nounType.Methods.Add(constructor);

            return "PATCHED: restored CompatibleNoun() in memory. " +
                   "Original game and mod files unchanged.";
        }
    }
}
