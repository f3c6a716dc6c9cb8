using System;
using System.IO;
using BinderServer;

// Options: --port N (3042), --data FILE (data.json beside the program), --attachments FOLDER.
int port = 3042;
string data = Path.Combine(AppContext.BaseDirectory, "data.json");
string attachments = Path.Combine(Path.GetTempPath(), "binder-attachments");
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--data": data = args[i + 1]; break;
        case "--attachments": attachments = args[i + 1]; break;
        default: Console.Error.WriteLine("usage: BinderServer [--port N] [--data FILE] [--attachments FOLDER]"); return 2;
    }
}
Console.WriteLine($"Binder server stand-in on http://127.0.0.1:{port}, attachments in {attachments}");
Server.Build(port, data, attachments).Run();
return 0;
