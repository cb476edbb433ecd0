/*
 * These tests check Patcher.Apply and Patcher.Patch against the game assembly copied into the test
 * output folder. The first test patches the assembly and writes it to memory. It then loads it
 * into a collectible load context and creates a CompatibleNoun with no arguments. Finally it reads
 * the same bytes again to confirm that a second Patch skips. The second test breaks one thing in a
 * fresh copy and expects Apply to throw a specific message. For the same fault, Patch must only
 * log that message and add no constructor.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Loader;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;

namespace SelreRen.Tests
{
    public class PatcherTests
    {
        // The game stand-in, built beside the tests through their project reference.
        private static AssemblyDefinition ReadGame()
        {
            return AssemblyDefinition.ReadAssembly(
                Path.Combine(AppContext.BaseDirectory, "Assembly-CSharp.dll"));
        }

        // Runs Patch as the preloader does and returns what it logged.
        private static string PatchAndLog(AssemblyDefinition assembly)
        {
            // Console.Out is process-wide, so the original writer is kept and restored in finally
            // even when Patch throws; otherwise later output would keep landing in this
            // StringWriter.
            var console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                Patcher.Patch(assembly);
            }
            finally
            {
                Console.SetOut(console);
            }
            return log.ToString();
        }

        private static int ConstructorCount(AssemblyDefinition assembly)
        {
            // Mono.Cecil's IsConstructor is true for static constructors too, so any .cctor would
            // also be counted.
            return assembly.MainModule.GetType("CompatibleNoun").Methods.Count(m => m.IsConstructor);
        }

        [Fact]
        public void PatchRestoresConstructorThenSkips()
        {
            // The stream is created outside the using block so the patched bytes outlive the
            // AssemblyDefinition and can be read twice below.
            var patched = new MemoryStream();
            using (var game = ReadGame())
            {
                Assert.StartsWith("[Info:SelreRen] PATCHED:", PatchAndLog(game));
                game.Write(patched);
            }

            // Write leaves the position at the end, so it is rewound before loading.
            patched.Position = 0;
            // The second argument makes the context collectible, which is what lets Unload release
            // the assembly loaded from the stream.
            var context = new AssemblyLoadContext("patched", true);
            var type = context.LoadFromStream(patched).GetType("CompatibleNoun");
            // Activator.CreateInstance(Type) needs a public parameterless constructor, so this
            // line succeeds only if Patch added one.
            var noun = Activator.CreateInstance(type);
            Assert.Null(type.GetField("noun").GetValue(noun));
            Assert.Null(type.GetField("result").GetValue(noun));
            context.Unload();

            patched.Position = 0;
            // Cecil reads the same patched bytes to model a second preloader run.
            using (var again = AssemblyDefinition.ReadAssembly(patched))
            {
                Assert.StartsWith("[Info:SelreRen] SKIPPED:", PatchAndLog(again));
                // The expected count is 2 because the unpatched type has exactly one constructor,
                // plus the one Patch added, and no duplicate.
                Assert.Equal(2, ConstructorCount(again));
            }
        }

        /// <summary>
        /// Messages ending in ": " are prefixes, because Apply appends varying detail after them.
        /// </summary>
        [Theory]
        [InlineData("assembly", "Unexpected assembly.")]
        [InlineData("abstract", "CompatibleNoun is not the expected class.")]
        [InlineData("private", "Existing constructor is not public.")]
        [InlineData("ambiguous", "Ambiguous constructor.")]
        [InlineData("missing", "Expected new constructor is missing.")]
        [InlineData("call", "Unexpected constructor call: ")]
        [InlineData("field", "Unexpected constructor field: ")]
        [InlineData("opcode", "Unsafe null-placeholder constructor: ")]
        [InlineData("handler", "Unexpected exception handlers.")]
        [InlineData("readonly", "Legacy writable field missing: result")]
        public void ApplyRefusesAndPatchOnlyLogs(string fault, string message)
        {
            using (var game = ReadGame())
            {
                var nounType = game.MainModule.GetType("CompatibleNoun");
                // Single also asserts that the unpatched type has exactly one constructor.
                var source = nounType.Methods.Single(m => m.IsConstructor);
                var voidType = game.MainModule.TypeSystem.Void;
                switch (fault)
                {
                    case "assembly":
                        game.Name.Name = "Other";
                        break;
                    case "abstract":
                        nounType.IsAbstract = true;
                        break;
                    case "private":
                        nounType.Methods.Add(new MethodDefinition(
                            ".ctor",
                            MethodAttributes.Private | MethodAttributes.SpecialName |
                                MethodAttributes.RTSpecialName,
                            voidType) { HasThis = true });
                        break;
                    case "ambiguous":
                        // The twin copies the attributes and parameter types of the existing
                        // constructor, so two constructors share one signature.
                        var twin = new MethodDefinition(".ctor", source.Attributes, voidType)
                            { HasThis = true };
                        foreach (var parameter in source.Parameters)
                        {
                            twin.Parameters.Add(new ParameterDefinition(parameter.ParameterType));
                        }
                        nounType.Methods.Add(twin);
                        break;
                    case "missing":
                        source.IsPrivate = true;
                        break;
                    case "call":
                        // Each inserted instruction goes in front of the body, so the body is
                        // never run; Apply is only expected to inspect it.
                        source.Body.Instructions.Insert(0, Instruction.Create(OpCodes.Call, source));
                        break;
                    case "field":
                        // The stored field belongs to TerminalNode, not CompatibleNoun.
                        var other = new FieldReference(
                            "other", voidType, game.MainModule.GetType("TerminalNode"));
                        source.Body.Instructions.Insert(0, Instruction.Create(OpCodes.Stfld, other));
                        break;
                    case "opcode":
                        source.Body.Instructions.Insert(0, Instruction.Create(OpCodes.Ldnull));
                        break;
                    case "handler":
                        // The handler's offsets are left unset, since only its presence is being
                        // tested.
                        source.Body.ExceptionHandlers.Add(
                            new ExceptionHandler(ExceptionHandlerType.Finally));
                        break;
                    case "readonly":
                        nounType.Fields.Single(f => f.Name == "result").IsInitOnly = true;
                        break;
                }

                // StartsWith rather than Equal, because of the detail appended after the prefixes.
                var failure = Assert.Throws<InvalidOperationException>(() => Patcher.Apply(game));
                Assert.StartsWith(message, failure.Message);

                // Patch only logs the same refusal and leaves the constructors as they were.
                var constructors = ConstructorCount(game);
                // The log line carries the exception's full type name before the same message that
                // Apply threw.
                Assert.StartsWith(
                    "[Error:SelreRen] Compatibility shim skipped: " +
                        "System.InvalidOperationException: " + message,
                    PatchAndLog(game));
                Assert.Equal(constructors, ConstructorCount(game));
            }
        }
    }
}
