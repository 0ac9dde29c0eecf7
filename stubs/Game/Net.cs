// Stand-in for FishNet's generated RPC plumbing as the game uses it, written for Fish Warden's host program.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;

/// <summary>How a packet reaches the game: a client's call is read by RpcReader___X___n, which calls RpcLogic___X___n.</summary>
public static class Net
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>Delivers one RPC packet, sent by connection <paramref name="from"/>, to <paramref name="target"/>'s
    /// generated reader. <paramref name="args"/> are the packet's values in the logic's order, minus the
    /// NetworkConnection slot the reader fills with <paramref name="from"/>. Exceptions propagate unwrapped. This machine's
    /// own calls sent while it is read are read after it.</summary>
    public static void Deliver(NetworkBehaviour target, string rpc, NetworkConnection from, params object[] args)
    {
        if (target == null) throw new ArgumentNullException(nameof(target));
        var reader = Find(target.GetType(), "RpcReader", rpc)
            ?? throw new MissingMethodException(target.GetType().Name, "RpcReader___" + rpc + "___*");
        LocalTransport.Read(() =>
        {
            try { reader.Invoke(target, new object[] { Pack(args ?? new object[] { null }), Channel.Reliable, from }); }
            catch (TargetInvocationException e) when (e.InnerException != null) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        });
    }

    /// <summary>The generated logic method of an RPC (its parameters say what a packet holds), or null.</summary>
    public static MethodInfo Logic(Type type, string rpc) => Find(type, "RpcLogic", rpc);

    static MethodInfo Find(Type type, string kind, string rpc) =>
        type.GetMethods(Any).FirstOrDefault(m => m.Name.StartsWith(kind + "___" + rpc + "___", StringComparison.Ordinal));

    /// <summary>What a local call sends with: the values written in order, read back by the reader.</summary>
    internal static PooledReader Pack(params object[] args)
    {
        var w = new PooledWriter();
        foreach (var a in args) w.Write(a);
        return new PooledReader(w);
    }

    /// <summary>This machine's own connection (the host's, when hosting).</summary>
    internal static NetworkConnection Me => InstanceFinder.ClientManager != null ? InstanceFinder.ClientManager.Connection : null;
}
