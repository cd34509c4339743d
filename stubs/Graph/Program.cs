// Stand-in for the Microsoft Graph "me" endpoint; see GraphMe.cs.
// Usage: dotnet run --project stubs/Graph -- --urls http://127.0.0.1:5081
namespace GraphStub;

internal static class GraphProgram
{
    private static void Main(string[] args) => GraphMe.Create(args).Run();
}
