using System;
using System.Collections.Generic;
using InventorUtils;

namespace Example
{
    /// <summary>
    /// Does the PSP host's part: creates the plug-in, hands it the current document and a map of
    /// old to new paths, and calls its exposed method.
    /// Usage: Example DOCUMENT [OLDPATH=NEWPATH ...]
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            FixReferenceUtils module = new FixReferenceUtils();
            module.Values["DTY:CONTAINER0"] = args[0];

            Dictionary<string, string> references = new Dictionary<string, string>();
            for (int i = 1; i < args.Length; i++)
            {
                int equals = args[i].IndexOf('=');
                references[args[i].Substring(0, equals)] = args[i].Substring(equals + 1);
            }
            module.Maps["References"] = references;

            int result = module.RedirectReferences("References");
            Console.WriteLine(result);
            return result == 0 ? 0 : 1;
        }
    }
}
