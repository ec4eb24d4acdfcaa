// Entry point of the program that plays the game around the plug-in (GameStubs.Program).
internal static class MainProgram
{
    private static int Main(string[] args) => GameStubs.Program.Run(args);
}
