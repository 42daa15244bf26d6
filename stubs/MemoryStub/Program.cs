// Starts the Memory stand-in (see ServerMemory.cs):
//   mono MemoryStub.exe [--porta 6789] [--password TESTO] [--record memory.json]
namespace MemoryStub;

internal static class Program
{
    private static void Main(string[] args)
    {
        int porta = 6789;
        string password = "";
        string record = "memory.json";
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--porta": porta = int.Parse(args[i + 1]); break;
                case "--password": password = args[i + 1]; break;
                case "--record": record = args[i + 1]; break;
            }
        }

        using ServerMemory server = new(porta, password, Path.GetFullPath(record));
        server.Avvia();
        Console.WriteLine("Memory (stand-in) su http://127.0.0.1:" + porta + "/, record " + Path.GetFullPath(record));
        Thread.Sleep(Timeout.Infinite);
    }
}
