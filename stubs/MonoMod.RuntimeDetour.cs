// Working replacement for MonoMod.RuntimeDetour's Hook, detouring through Lib.Harmony.
using System.Reflection;
using HarmonyLib;

namespace MonoMod.RuntimeDetour {
    public class Hook {
        static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour");
        static readonly Dictionary<MethodBase, List<Hook>> chains = new Dictionary<MethodBase, List<Hook>>();
        [ThreadStatic] static bool runOriginal;

        readonly MethodBase from;
        readonly Delegate to;

        /// <summary>
        /// Unlike MonoMod, whose Hook applies as soon as it is built, this one does nothing until
        /// Apply.
        /// </summary>
        public Hook(MethodBase from, Delegate to) {
            this.from = from;
            this.to = to;
        }

        public void Apply() {
            if (!chains.TryGetValue(from, out List<Hook> chain)) {
                chains[from] = chain = new List<Hook>();
                harmony.Patch(from, prefix: new HarmonyMethod(typeof(Hook).GetMethod(nameof(Prefix), BindingFlags.Static | BindingFlags.NonPublic)));
            }
            chain.Add(this);
        }

        public void Undo() {
            chains[from].Remove(this);
        }

        static bool Prefix(object __instance, MethodBase __originalMethod) {
            if (runOriginal) {
                runOriginal = false;
                return true;
            }
            List<Hook> chain = chains[__originalMethod];
            if (chain.Count == 0) {
                return true;
            }
            Run(chain.ToArray(), chain.Count - 1, __instance);
            return false;
        }

        //Runs hook number level of the chain, whose orig runs the one below it, the lowest the original body
        static void Run(Hook[] chain, int level, object self) {
            if (level < 0) {
                runOriginal = true;
                chain[0].from.Invoke(self, BindingFlags.DoNotWrapExceptions, null, null, null);
                return;
            }
            Action<object> next = target => Run(chain, level - 1, target);
            Type origType = chain[level].to.Method.GetParameters()[0].ParameterType;
            // Only the instance is passed on, so unlike MonoMod this handles only parameterless
            // void methods.
            chain[level].to.DynamicInvoke(Delegate.CreateDelegate(origType, next.Target, next.Method), self);
        }
    }
}
