// The host's part: reads a script of user actions, one a line, and hands each to the form runtime of stubs/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Kingdee.BOS.Host;

public static class Program
{
    public static int Main(string[] args)
    {
        // Without a script path the host prints usage and exits with code 2. A run that reaches
        // the end of the script returns 0.
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- <script> [--db <file>]");
            return 2;
        }
        // "--db" may appear anywhere among the arguments and the word after it names the database
        // file. Without it the runtime uses "host.db", which is resolved against the working
        // directory.
        var dbIndex = Array.IndexOf(args, "--db");
        var runtime = new FormRuntime(dbIndex >= 0 ? args[dbIndex + 1] : "host.db") { Echo = Console.WriteLine };
        // Files named by the "db" action are resolved against the script's own directory, not the
        // working directory.
        var folder = Path.GetDirectoryName(Path.GetFullPath(args[0]));
        foreach (var raw in File.ReadAllLines(args[0]))
        {
            var line = raw.Trim();
            // Blank lines and lines starting with "#" are skipped and not echoed.
            if (line.Length == 0 || line.StartsWith("#"))
            {
                continue;
            }
            Console.WriteLine("> " + line);
            // Empty entries are dropped, so a run of spaces counts as one separator. The first
            // word is the verb.
            var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Run(runtime, folder, words[0], words.Skip(1).ToArray());
        }
        return 0;
    }

    private static void Run(FormRuntime runtime, string folder, string verb, string[] w)
    {
        switch (verb)
        {
            case "db": runtime.RunSql(File.ReadAllText(Path.Combine(folder, w[0]))); break;
            case "config": runtime.Config(w[0], string.Join(" ", w.Skip(1))); break;
            case "user": runtime.User(long.Parse(w[0])); break;
            case "open": runtime.Open(w[0], Pairs(w)); break;
            case "list": runtime.Open(w[0], Pairs(w), true); break;
            case "set":
                // "set" takes a key, a value of one or more words and an optional trailing row
                // number. For "set FName Big Box 2", w is [FName, Big, Box, 2]; the last word
                // parses, so row is 2 and Take(2) over [Big, Box, 2] gives "Big Box". For "set
                // FName 5", w has only two words, so "5" stays the value and row is -1.
                var row = w.Length > 2 && int.TryParse(w[w.Length - 1], out int r) ? r : -1;
                runtime.Set(w[0], string.Join(" ", w.Skip(1).Take(w.Length - (row >= 0 ? 2 : 1))), row);
                break;
            case "click": runtime.Click(w[0]); break;
            case "bar": runtime.Bar(w[0]); break;
            case "entrybar": runtime.EntryBar(w[0]); break;
            case "rowclick": runtime.RowClick(w[0], int.Parse(w[1])); break;
            case "rowdblclick": runtime.RowDoubleClick(w[0], int.Parse(w[1])); break;
            // Row numbers are comma-separated, so "select 0,2" passes [0, 2]. With no argument an
            // empty selection is passed.
            case "select": runtime.Select(w.Length == 0 ? new int[0] : w[0].Split(',').Select(int.Parse).ToArray()); break;
            case "node": runtime.Node(w[0], w[1]); break;
            case "cell": runtime.Cell(w[0], int.Parse(w[1])); break;
            case "ok": runtime.Ok(); break;
            case "save": runtime.Save(); break;
            // Any answer other than exactly "yes" counts as no.
            case "answer": runtime.Answer(w[0] == "yes"); break;
            case "close": runtime.Close(); break;
            default: Console.WriteLine("unknown action: " + verb); break;
        }
    }

    /// <summary>
    /// Splits each word after the form id at its first "=", so "a=b=c" maps a to "b=c" and a bare
    /// word maps to "". A repeated key makes ToDictionary throw.
    /// </summary>
    private static Dictionary<string, string> Pairs(string[] words)
    {
        return words.Skip(1).Select(p => p.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "");
    }
}
