using System.Linq;

namespace OathBound;

/// <summary>The console command `oathbound`: its words go to the server, whose answer is printed here.</summary>
public static class Commands
{
    public static void Register() =>
        new Terminal.ConsoleCommand("oathbound",
            "status | grant <player> <stage> | revoke <player> <stage> | ignore <player> | unignore <player> | forget <player>",
            args => ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(),
                ProgressServer.RpcCommand, string.Join(" ", args.Args.Skip(1))));

    public static void Print(string text) => Terminal.AddString(text);
}
