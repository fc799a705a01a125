// Stand-in for the game's Windows installer, Valgard-Setup-v<version>.exe: says that it was started, and from where.
// Built with mcs and padded past the launcher's 100000-byte minimum with trailing bytes, as real installers carry:
//   mcs -out:Valgard-Setup-v2.0.exe stubs/valgard-setup.cs && truncate -s 150000 Valgard-Setup-v2.0.exe
internal static class ValgardSetup
{
    private static void Main()
    {
        System.Console.WriteLine("Valgard-Setup stand-in started: " + System.Reflection.Assembly.GetEntryAssembly().Location);
    }
}
