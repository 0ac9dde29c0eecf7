/*
 * Checks, from the startup log lines and Plugin.Armed, that all 37 guards were attached and armed
 * when the lobby loaded.
 */
using System.Linq;
using Xunit;

namespace Fishwarden.Tests
{
    public class LoadingTests : LobbyTest
    {
        public LoadingTests(Lobby lobby) : base(lobby) { }

        [Fact]
        public void Arms_with_every_guard_attached()
        {
            Assert.Contains(S.Lines, l => l.Contains("all 37 guards verified attached"));
            Assert.Contains(S.Lines, l => l.Contains("v2.0.0 armed. 37 guards armed"));
            Assert.True(Fishwarden.Plugin.Armed == 37);
        }
    }
}
