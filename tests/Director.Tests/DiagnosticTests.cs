using Xunit;

namespace Director.Tests
{
    public class DiagnosticTests
    {
        private readonly DirectorHost host = DirectorHost.Instance;

        [Fact]
        public void PingAnswersWithDisplayNameAndPort()
        {
            var reply = host.Send("GET", "/ping", authenticated: false);

            Assert.True((bool)reply.Json["isSuccessful"]);
            Assert.Equal("Director is listening on port 8888", (string)reply.Json["message"]);
        }
    }
}
