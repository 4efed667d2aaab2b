using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Horizon.Recording.Common.Bootstrap;
using Horizon.Recording.WebAPI.InstallCustomActions;
using Microsoft.Deployment.WindowsInstaller;

// Does what the installer does for one custom action: fills a Session from NAME=value arguments
// (a deferred action reads NAME "CustomActionData"), calls the action by name, and prints its log,
// its result and the properties it set.
if (args.Length == 0)
{
    Console.Error.WriteLine("usage: InstallCustomActionsRunner <CustomAction> [NAME=value ...]");
    return 2;
}

MethodInfo action = typeof(CustomActions).GetMethod(args[0], BindingFlags.Public | BindingFlags.Static);
if (action == null || action.GetCustomAttribute<CustomActionAttribute>() == null)
{
    Console.Error.WriteLine("no custom action named " + args[0]);
    return 2;
}

var properties = new Dictionary<string, string>(StringComparer.Ordinal);
foreach (string arg in args.Skip(1))
{
    int eq = arg.IndexOf('=');
    if (eq <= 0)
    {
        Console.Error.WriteLine("expected NAME=value: " + arg);
        return 2;
    }

    properties[arg.Substring(0, eq)] = arg.Substring(eq + 1);
}

// Off Windows the server keeps its product data (bootstrap.dat, keys.dat) beside its program, which
// the installer knows as INSTALLFOLDER.
if (!OperatingSystem.IsWindows() && properties.TryGetValue("INSTALLFOLDER", out string installFolder))
{
    BootstrapCredentialPaths.ProductDataDirectoryPath = Path.Combine(installFolder, "ProductData");
}

var given = new Dictionary<string, string>(properties);
var result = (ActionResult)action.Invoke(null, new object[] { new Session(properties, Console.Out) });

Console.WriteLine("Result: " + result);
foreach (var property in properties.Where(p => !given.TryGetValue(p.Key, out var old) || old != p.Value))
{
    Console.WriteLine(property.Key + "=" + property.Value);
}

return result == ActionResult.Success ? 0 : 1;
