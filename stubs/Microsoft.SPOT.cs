// Stand-in for the .NET Micro Framework's Microsoft.SPOT, which is not served for .NET:
// only Debug.Print(string), the one member the library calls. It writes each message as a line to standard error.
namespace Microsoft.SPOT
{
    public static class Debug
    {
        public static void Print(string text)
        {
            System.Console.Error.WriteLine(text);
        }
    }
}
