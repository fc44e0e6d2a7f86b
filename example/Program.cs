/*
 * Builds one ScriptApplier from the first four arguments and runs the action named by the fifth.
 * It then prints the result and ErrorDescripcion, and exits with 0 on success, 1 on failure, or 2
 * for an unknown action.
 */
using System;

namespace Example
{
    /// <summary>
    /// A caller of ScriptApplier: &lt;server&gt; &lt;user&gt; &lt;password&gt; &lt;database&gt; then
    /// install, apply &lt;source&gt; [&lt;instance&gt;] or folder &lt;directory&gt; [&lt;applySpecific&gt;].
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var applier = new ScriptApplier.ScriptApplier(args[0], args[1], args[2], args[3]);
            bool result;
            switch (args[4])
            {
                case "install":
                    result = applier.initInstallDB();
                    break;

                case "apply":
                    result = applier.ApplySqlScript(args[5], args.Length > 6 ? args[6] : "");
                    break;

                case "folder":
                    // The folder action calls the integer overload. Its optional last argument
                    // defaults to 1 and must parse as an integer, or int.Parse throws.
                    result = applier.ApplySqlScript(args[5], args.Length > 6 ? int.Parse(args[6]) : 1);
                    break;

                default:
                    Console.Error.WriteLine("Uso: <server> <user> <password> <database> install | apply <source> [<instance>] | folder <directory> [<applySpecific>]");
                    return 2;
            }

            Console.WriteLine("{0} {1}", result, applier.ErrorDescripcion);
            return result ? 0 : 1;
        }
    }
}
