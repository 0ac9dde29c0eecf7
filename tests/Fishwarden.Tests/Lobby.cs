using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fishwarden.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Fishwarden.Tests
{
    /// <summary>The plug-in boots once per test process (Harmony patches once), through the host program's own code.</summary>
    public sealed class Lobby
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "fishwarden-tests-" + Guid.NewGuid().ToString("N"));
        public Session S { get; } = Session.Current ?? Session.Boot(Root);
    }

    [CollectionDefinition("lobby")]
    public sealed class LobbyCollection : ICollectionFixture<Lobby> { }

    /// <summary>Each test starts a fresh hosting session and uses its own player names.</summary>
    [Collection("lobby")]
    public abstract class LobbyTest
    {
        static int _ids;
        protected readonly Session S;

        protected LobbyTest(Lobby lobby)
        {
            S = lobby.S;
            // Nobody from an earlier test stays behind to be flagged in this one.
            foreach (var name in PlayerManager.Players.Where(p => p != null && p != Player.LocalPlayer).Select(p => p.SteamName).ToList())
                S.Run("leave " + name);
            S.Run("guest");
            S.Run("host");
            foreach (var line in Setup) S.Run(line);
        }

        protected virtual IEnumerable<string> Setup => Enumerable.Empty<string>();

        /// <summary>Runs the lines and returns everything they printed, as one text.</summary>
        protected string Run(params string[] lines) => string.Join("\n", lines.SelectMany(S.Run));

        /// <summary>Joins a player with a name unique to this process and returns the name.</summary>
        protected string Join(string name, string extra = "")
        {
            string unique = name + (++_ids);
            S.Run($"join {unique} {76561190000100000UL + (ulong)_ids} {extra}");
            return unique;
        }

        protected static Player P(string name) => Session.PlayerNamed(name);
    }
}
