// Stand-in for the CAD program's .NET API (Bricscad.*): only the types and members that the plug-in
// calls. The command line is the console: messages go to standard output, answers come from
// standard input.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Teigha.DatabaseServices;

namespace Bricscad.ApplicationServices
{
    using Bricscad.EditorInput;

    public static class Application
    {
        private static readonly DocumentCollection _documentManager = new DocumentCollection();
        public static DocumentCollection DocumentManager { get { return _documentManager; } }
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; set; }
    }

    public class DocumentLock : IDisposable
    {
        public void Dispose() { }
    }

    public class Document
    {
        public Document(Database database)
        {
            Database = database;
            Editor = new Editor();
            PendingCommands = new Queue<string>();
        }

        public Database Database { get; private set; }
        public Editor Editor { get; private set; }

        /// <summary>Strings queued by SendStringToExecute; the host writes them once the current command ends.</summary>
        public Queue<string> PendingCommands { get; private set; }

        public DocumentLock LockDocument() { return new DocumentLock(); }

        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            PendingCommands.Enqueue(command);
        }
    }
}

namespace Bricscad.EditorInput
{
    public class Editor
    {
        public void WriteMessage(string message) { Console.Write(message); }

        /// <summary>Asks until a line names a keyword (case-insensitive); an empty line gives the
        /// default, the end of input "".</summary>
        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            string _prompt = options.Message;
            if (options.AppendKeywordsToMessage)
            {
                _prompt += " [" + string.Join("/", options.Keywords) + "]"
                    + (options.Keywords.Default == null ? "" : " <" + options.Keywords.Default + ">") + ": ";
            }
            while (true)
            {
                Console.Write(_prompt);
                string _line = Console.ReadLine();
                if (_line == null) return new PromptResult("");
                _line = _line.Trim();
                if (_line.Length == 0) return new PromptResult(options.Keywords.Default);
                string _keyword = options.Keywords.FirstOrDefault(k => string.Equals(k, _line, StringComparison.OrdinalIgnoreCase));
                if (_keyword != null) return new PromptResult(_keyword);
            }
        }
    }

    public class KeywordCollection : Collection<string>
    {
        public string Default { get; set; }
    }

    public class PromptKeywordOptions
    {
        public PromptKeywordOptions(string message)
        {
            Message = message;
            Keywords = new KeywordCollection();
        }

        public string Message { get; private set; }
        public KeywordCollection Keywords { get; private set; }
        public bool AppendKeywordsToMessage { get; set; }
        public bool AllowNone { get; set; }
    }

    public class PromptResult
    {
        public PromptResult(string stringResult) { StringResult = stringResult; }
        public string StringResult { get; private set; }
    }
}
