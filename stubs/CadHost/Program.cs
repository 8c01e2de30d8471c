// Stand-in for the CAD program that hosts the plug-in: it loads the plug-in assembly, opens a drawing
// (the stand-in's text form) as the active document and runs the plug-in's commands typed at its
// "Command: " prompt, then writes the drawing back. Usage: CadHost.exe <plug-in dll> [drawing]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Bricscad.ApplicationServices;
using Teigha.DatabaseServices;
using Teigha.Runtime;

namespace CadHost
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: CadHost.exe <plug-in dll> [drawing]");
                return 2;
            }
            Dictionary<string, MethodInfo> _commands = Assembly.LoadFrom(args[0]).GetTypes()
                .SelectMany(t => t.GetMethods())
                .Where(m => m.GetCustomAttribute<CommandMethodAttribute>() != null)
                .ToDictionary(m => m.GetCustomAttribute<CommandMethodAttribute>().GlobalName, StringComparer.OrdinalIgnoreCase);
            Database _db = new Database(true, false);
            if (args.Length > 1) _db.ReadDwgFile(args[1], FileShare.Read, true, "");
            Document _doc = new Document(_db);
            Application.DocumentManager.MdiActiveDocument = _doc;

            while (true)
            {
                Console.Write("\nCommand: ");
                string _line = Console.ReadLine();
                if (_line == null) break;
                _line = _line.Trim();
                if (_line.Length == 0) continue;
                MethodInfo _command;
                if (!_commands.TryGetValue(_line, out _command))
                {
                    Console.Write("Unknown command \"" + _line + "\".");
                    continue;
                }
                try
                {
                    _command.Invoke(_command.IsStatic ? null : Activator.CreateInstance(_command.DeclaringType), null);
                }
                catch (TargetInvocationException ex)
                {
                    Console.Write("\n" + ex.InnerException);
                }
                // No LISP here: a queued string is only echoed as the next command line.
                while (_doc.PendingCommands.Count > 0)
                {
                    Console.Write("\nCommand: " + _doc.PendingCommands.Dequeue());
                }
            }
            Console.WriteLine();
            if (args.Length > 1) _db.SaveAs(args[1]);
            return 0;
        }
    }
}
