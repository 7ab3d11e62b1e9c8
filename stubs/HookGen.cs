// Working replacement for MonoMod's hook generator (On./IL.), RuntimeDetour and Cil, doing the
// real work through Lib.Harmony: an On hook runs in place of the method through a prefix, and its
// orig runs the body as written (a reverse patch); an IL manipulator edits the method's
// instructions in a transpiler. Removing the last one puts the method back.
using System.Reflection;
using HarmonyLib;
using Microsoft.Xna.Framework;
using MonoMod.Cil;
using MonoMod.RuntimeDetour.HookGen;
using GameEngine = Monocle.Engine;
using GameEntityList = Monocle.EntityList;

namespace MonoMod.Cil
{
    /// <summary>
    /// MonoMod also has AfterLabel; only Before and After exist here.
    /// </summary>
    public enum MoveType
    {
        Before,
        After
    }

    public class ILContext(List<CodeInstruction> instructions)
    {
        public delegate void Manipulator(ILContext il);

        internal readonly List<CodeInstruction> Instructions = instructions;
    }

    /// <summary>
    /// A place before an instruction; a search starts at that instruction.
    /// </summary>
    public class ILCursor(ILContext context)
    {
        private static readonly Dictionary<short, System.Reflection.Emit.OpCode> OpCodes = typeof(System.Reflection.Emit.OpCodes)
            .GetFields().Select(field => (System.Reflection.Emit.OpCode)field.GetValue(null)).ToDictionary(opcode => opcode.Value);

        private int index;

        /// <summary>
        /// Predicates here test Harmony CodeInstructions, not the Cecil Instructions that MonoMod's
        /// cursor matches.
        /// </summary>
        public bool TryGotoNext(Func<CodeInstruction, bool> predicate, MoveType moveType = MoveType.Before)
        {
            var found = context.Instructions.FindIndex(index, predicate.Invoke);
            index = found < 0 ? index : moveType == MoveType.After ? found + 1 : found;
            return found >= 0;
        }

        public ILCursor GotoNext(MoveType moveType, Func<CodeInstruction, bool> predicate) =>
            TryGotoNext(predicate, moveType) ? this : throw new KeyNotFoundException("No instruction matches.");

        /// <summary>
        /// Takes only opcodes with no operand, whereas MonoMod's Emit also has overloads with
        /// operands; the Cecil opcode is mapped to the Reflection.Emit one with the same value.
        /// </summary>
        public ILCursor Emit(Mono.Cecil.Cil.OpCode opcode) => Insert(new CodeInstruction(OpCodes[opcode.Value]));

        public ILCursor EmitDelegate<T>(T callback) where T : Delegate => Insert(CodeInstruction.CallClosure(callback));

        private ILCursor Insert(CodeInstruction instruction)
        {
            context.Instructions.Insert(index++, instruction);
            return this;
        }
    }

    public static class ILPatternMatchingExt
    {
        public static bool MatchCallvirt<T>(this CodeInstruction instruction, string name) =>
            instruction.opcode == System.Reflection.Emit.OpCodes.Callvirt && instruction.operand is MethodBase method &&
            method.DeclaringType == typeof(T) && method.Name == name;
    }
}

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        private static readonly Harmony Harmony = new("IL");
        private static readonly Dictionary<MethodBase, List<ILContext.Manipulator>> Manipulators = [];

        public static void Modify(MethodBase method, ILContext.Manipulator manipulator)
        {
            Manipulators.TryAdd(method, []);
            Manipulators[method].Add(manipulator);
            Retranspile(method);
        }

        public static void Unmodify(MethodBase method, ILContext.Manipulator manipulator)
        {
            Manipulators[method].Remove(manipulator);
            Retranspile(method);
        }

        private static void Retranspile(MethodBase method)
        {
            Harmony.Unpatch(method, HarmonyPatchType.Transpiler, Harmony.Id);
            if (Manipulators[method].Count > 0)
            {
                Harmony.Patch(method, transpiler: new HarmonyMethod(typeof(HookEndpointManager), nameof(Transpiler)));
            }
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            var context = new ILContext([.. instructions]);
            Manipulators[original].ForEach(manipulator => manipulator(context));
            return context.Instructions;
        }
    }
}

namespace On.Monocle
{
    public static class Engine
    {
        public delegate void orig_Update(GameEngine self, GameTime gameTime);

        public delegate void hook_Update(orig_Update orig, GameEngine self, GameTime gameTime);

        private static readonly Harmony Harmony = new("On");
        private static readonly MethodInfo UpdateMethod = typeof(GameEngine).GetMethod(nameof(GameEngine.Update));
        private static readonly List<hook_Update> UpdateHooks = [];

        static Engine() => Harmony.ReversePatch(UpdateMethod, new HarmonyMethod(typeof(Engine), nameof(OriginalUpdate)));

        public static event hook_Update Update
        {
            add
            {
                if (UpdateHooks.Count == 0)
                {
                    Harmony.Patch(UpdateMethod, new HarmonyMethod(typeof(Engine), nameof(UpdatePrefix)));
                }

                UpdateHooks.Add(value);
            }
            remove
            {
                UpdateHooks.Remove(value);
                if (UpdateHooks.Count == 0)
                {
                    Harmony.UnpatchAll(Harmony.Id);
                }
            }
        }

        private static void OriginalUpdate(GameEngine self, GameTime gameTime) => throw new InvalidOperationException("Not reverse patched.");

        /// <summary>
        /// The newest hook runs; its orig runs the hook added before it, and the first one's the body as written.
        /// </summary>
        private static bool UpdatePrefix(GameEngine __instance, GameTime gameTime)
        {
            Chain(UpdateHooks.Count - 1)(__instance, gameTime);
            return false;
        }

        private static orig_Update Chain(int hook) =>
            hook < 0 ? OriginalUpdate : (self, gameTime) => UpdateHooks[hook](Chain(hook - 1), self, gameTime);
    }
}

namespace IL.Monocle
{
    public static class EntityList
    {
        private static readonly MethodInfo RenderExceptMethod = typeof(GameEntityList).GetMethod(nameof(GameEntityList.RenderExcept));

        public static event ILContext.Manipulator RenderExcept
        {
            add => HookEndpointManager.Modify(RenderExceptMethod, value);
            remove => HookEndpointManager.Unmodify(RenderExceptMethod, value);
        }
    }
}
