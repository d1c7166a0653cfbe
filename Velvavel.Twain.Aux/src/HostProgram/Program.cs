using Velvavel.Twain.Aux.Host;

namespace Velvavel.Twain.Aux.HostProgram {
    /// <summary>The scanner host process: JSON-RPC on standard input and output until the client leaves.</summary>
    internal static class Program {
        private static void Main() => TwainAuxHost.RunAsync(new HostOptions()).GetAwaiter().GetResult();
    }
}
