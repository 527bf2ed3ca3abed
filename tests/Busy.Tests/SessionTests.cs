/*
 * Both programs must stop before any work. Given only the token, they ask for the session; given a
 * wrong token, they refuse it. In both cases they exit with 1 and never print the success line.
 */
using Xunit;

namespace Busy.Tests
{
    public class SessionTests
    {
        // Each program refuses a missing argument and a token other than AUTH_TOKEN
        [Theory]
        [InlineData("BusyLedgerCreate", new[] { "test-token" }, "Error: session is required.")]
        [InlineData("BusyLedgerCreate", new[] { "wrong-token", "Comp0001" }, "Error: Invalid session.")]
        [InlineData("BusyBillByBillDataFetch", new[] { "test-token" }, "Error: session is required.")]
        [InlineData("BusyBillByBillDataFetch", new[] { "wrong-token", "Comp0001" }, "Error: Invalid session.")]
        public void RefusesTheSession(string program, string[] args, string message)
        {
            using (Workspace workspace = new Workspace())
            {
                (int exitCode, string output) = workspace.Run(program == "BusyLedgerCreate" ? Workspace.LedgerCreate : Workspace.BillByBill, args);

                Assert.Equal(1, exitCode);
                Assert.Contains(message, output);
                Assert.DoesNotContain("validated successfully", output);
            }
        }
    }
}
