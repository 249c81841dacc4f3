// Stand-in for the game's server side (Vintagestory.API.Server): chat commands with privilege and
// player checks, the rest-of-line argument, and the player disconnect event.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace Vintagestory.API.Server;

public interface IServerPlayer : IPlayer { }

public interface ICoreServerAPI : ICoreAPI
{
    ChatCommandApi ChatCommands { get; }
    EventApi Event { get; }
}

public class EventApi
{
    public event Action<IServerPlayer> PlayerDisconnect;
    public void TriggerPlayerDisconnect(IServerPlayer player) => PlayerDisconnect?.Invoke(player);
}

public class CommandArgumentParsers
{
    public OptionalAllParser OptionalAll(string argName) => new() { Name = argName };
}
public class OptionalAllParser { public string Name; }

public class Caller { public IPlayer Player; }
public class TextCommandCallingArgs
{
    public Caller Caller;
    public object[] Parsers = Array.Empty<object>();
    public object this[int index] => Parsers[index];
}

public enum EnumCommandStatus { Success, Error }
public class TextCommandResult
{
    public EnumCommandStatus Status;
    public string StatusMessage;
    public static TextCommandResult Success(string message = "") => new() { Status = EnumCommandStatus.Success, StatusMessage = message };
    public static TextCommandResult Error(string message) => new() { Status = EnumCommandStatus.Error, StatusMessage = message };
}

public class ChatCommand
{
    public string Name, Description, Privilege;
    public bool PlayerOnly;
    public OptionalAllParser[] Args = Array.Empty<OptionalAllParser>();
    public Func<TextCommandCallingArgs, TextCommandResult> Handler;
    public ChatCommand WithDescription(string d) { Description = d; return this; }
    public ChatCommand RequiresPrivilege(string p) { Privilege = p; return this; }
    public ChatCommand RequiresPlayer() { PlayerOnly = true; return this; }
    public ChatCommand WithArgs(params OptionalAllParser[] args) { Args = args; return this; }
    public ChatCommand HandleWith(Func<TextCommandCallingArgs, TextCommandResult> handler) { Handler = handler; return this; }
}

public class ChatCommandApi
{
    public readonly Dictionary<string, ChatCommand> Commands = new();
    public CommandArgumentParsers Parsers { get; } = new();
    public ChatCommand Create(string name) => Commands[name] = new ChatCommand { Name = name };

    // Runs a typed "/name rest" for a player: the rest of the line fills the OptionalAll argument.
    public TextCommandResult Execute(IPlayer player, string line)
    {
        string[] parts = line.TrimStart('/').Split(' ', 2);
        if (!Commands.TryGetValue(parts[0], out var cmd)) return TextCommandResult.Error("No such command: " + parts[0]);
        if (cmd.PlayerOnly && player == null) return TextCommandResult.Error("Only a player can run this");
        if (cmd.Privilege != null && player?.HasPrivilege(cmd.Privilege) != true) return TextCommandResult.Error("Missing privilege: " + cmd.Privilege);
        string rest = parts.Length > 1 && parts[1].Trim().Length > 0 ? parts[1] : null;
        // Whatever WithArgs declared, the rest of the line is passed unparsed as the only
        // argument. The game instead parses each declared argument in turn and answers a bad value
        // with an error.
        return cmd.Handler(new TextCommandCallingArgs { Caller = new Caller { Player = player }, Parsers = new object[] { rest } });
    }
}
