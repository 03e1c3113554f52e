// Stands in for the business-process host that loads the RestClientLib plug-in: it finds
// RestClientLib.UnmanagedExports by name, as the host does, and calls IsAction or Execute.
//   is-action NAME   prints IsAction's result for NAME
//   execute FILE     prints Execute's result for the JSON text of FILE (- reads standard input)
using System;
using System.IO;
using System.Reflection;

if (args.Length != 2 || (args[0] != "is-action" && args[0] != "execute"))
{
    Console.Error.WriteLine("usage: RestClientHost is-action NAME | execute FILE|-");
    return 2;
}

Type exports = Assembly.Load("RestClientLib").GetType("RestClientLib.UnmanagedExports", true);
string method = args[0] == "is-action" ? "IsAction" : "Execute";
object input = args[0] == "is-action" ? args[1]
    : args[1] == "-" ? Console.In.ReadToEnd() : File.ReadAllText(args[1]);

object[] call = { input, null };
exports.GetMethod(method, BindingFlags.Public | BindingFlags.Static).Invoke(null, call);
Console.WriteLine(call[1]);
return 0;
