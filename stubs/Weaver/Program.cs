// Stand-in for FishNet's weaver: after the game assembly is compiled, puts at the top of every method
// marked [ServerRpc], [ObserversRpc] or [TargetRpc]
//     if (!FishNet.Object.RpcGate.Allow(this, "<kind>", excludeServer, requireOwnership, <target conn or null>)) return;
// and, for a ServerRpc whose last parameter is a NetworkConnection, `conn = RpcGate.Caller(conn);`.
// The module gets a type __RpcGated, and an assembly that has it is left alone, so a rebuild never
// gates twice. Usage: Weaver <assembly.dll> [reference folder...]
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

/// <summary>
/// Main reads the assembly, with symbols when a .pdb sits beside it, and passes each instance
/// method with a body to Gate. It then adds the marker type and writes the file back in place, even
/// when there is no FishNet reference and nothing was gated. Gate reads ExcludeServer (default
/// false) and RequireOwnership (default true) from the attribute's named fields or properties
/// through Named. It inserts its checks before the first instruction, so the original body runs
/// only when Allow returns true.
/// </summary>
static class Program
{
    const string Marker = "__RpcGated";

    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: Weaver <assembly.dll> [reference folder...]");
            return 2;
        }
        string path = Path.GetFullPath(args[0]);
        var resolver = new DefaultAssemblyResolver();
        resolver.AddSearchDirectory(Path.GetDirectoryName(path));
        foreach (string dir in args.Skip(1)) resolver.AddSearchDirectory(dir);
        bool symbols = File.Exists(Path.ChangeExtension(path, ".pdb"));
        var module = ModuleDefinition.ReadModule(path, new ReaderParameters
        {
            AssemblyResolver = resolver, InMemory = true, ReadSymbols = symbols,
        });
        if (module.Types.Any(t => t.Name == Marker && t.Namespace == ""))
        {
            Console.WriteLine($"Weaver: {module.Name} already gated.");
            return 0;
        }

        AssemblyNameReference fishNet = module.AssemblyReferences.FirstOrDefault(a => a.Name == "FishNet");
        int gated = 0;
        if (fishNet != null)
        {
            var gate = new TypeReference("FishNet.Object", "RpcGate", module, fishNet);
            var conn = new TypeReference("FishNet.Connection", "NetworkConnection", module, fishNet);
            var allow = new MethodReference("Allow", module.TypeSystem.Boolean, gate);
            allow.Parameters.Add(new ParameterDefinition(module.TypeSystem.Object));
            allow.Parameters.Add(new ParameterDefinition(module.TypeSystem.String));
            allow.Parameters.Add(new ParameterDefinition(module.TypeSystem.Boolean));
            allow.Parameters.Add(new ParameterDefinition(module.TypeSystem.Boolean));
            allow.Parameters.Add(new ParameterDefinition(conn));
            var caller = new MethodReference("Caller", conn, gate);
            caller.Parameters.Add(new ParameterDefinition(conn));

            foreach (TypeDefinition type in module.GetTypes())
                foreach (MethodDefinition method in type.Methods)
                    if (Gate(method, allow, caller)) gated++;
        }

        module.Types.Add(new TypeDefinition("", Marker, TypeAttributes.NotPublic | TypeAttributes.Abstract | TypeAttributes.Sealed,
            module.TypeSystem.Object));
        module.Write(path, new WriterParameters { WriteSymbols = symbols });
        Console.WriteLine($"Weaver: gated {gated} RPC methods in {module.Name}.");
        return 0;
    }

    static bool Gate(MethodDefinition method, MethodReference allow, MethodReference caller)
    {
        if (!method.HasBody || method.IsStatic) return false;
        CustomAttribute rpc = method.CustomAttributes.FirstOrDefault(a => a.AttributeType.Namespace == "FishNet.Object"
            && (a.AttributeType.Name == "ServerRpcAttribute" || a.AttributeType.Name == "ObserversRpcAttribute"
                || a.AttributeType.Name == "TargetRpcAttribute"));
        if (rpc == null) return false;
        string kind = rpc.AttributeType.Name.Substring(0, rpc.AttributeType.Name.Length - "Attribute".Length);
        bool excludeServer = Named(rpc, "ExcludeServer", false);
        bool requireOwnership = Named(rpc, "RequireOwnership", true);
        ParameterDefinition last = method.Parameters.LastOrDefault();
        bool connLast = last != null && last.ParameterType.FullName == "FishNet.Connection.NetworkConnection";
        bool connFirst = method.Parameters.Count > 0
            && method.Parameters[0].ParameterType.FullName == "FishNet.Connection.NetworkConnection";

        MethodBody body = method.Body;
        body.SimplifyMacros();
        ILProcessor il = body.GetILProcessor();
        Instruction start = body.Instructions[0];
        void Emit(Instruction i) => il.InsertBefore(start, i);

        if (kind == "ServerRpc" && connLast)
        {
            Emit(il.Create(OpCodes.Ldarg, last));
            Emit(il.Create(OpCodes.Call, caller));
            Emit(il.Create(OpCodes.Starg, last));
        }
        Emit(il.Create(OpCodes.Ldarg_0));
        Emit(il.Create(OpCodes.Ldstr, kind));
        Emit(il.Create(excludeServer ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0));
        Emit(il.Create(requireOwnership ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0));
        Emit(kind == "TargetRpc" && connFirst ? il.Create(OpCodes.Ldarg, method.Parameters[0]) : il.Create(OpCodes.Ldnull));
        Emit(il.Create(OpCodes.Call, allow));
        Emit(il.Create(OpCodes.Brtrue, start));
        Emit(il.Create(OpCodes.Ret));
        body.OptimizeMacros();
        return true;
    }

    static bool Named(CustomAttribute a, string name, bool fallback)
    {
        foreach (CustomAttributeNamedArgument arg in a.Fields.Concat(a.Properties))
            if (arg.Name == name) return (bool)arg.Argument.Value;
        return fallback;
    }
}
