// Example of the Formats library: reads a package.yaml through Package.Manager and converts a
// mivavia/jalvabex/package/v2 file into a mivavia/jalvabex/user/v3 one.
// dotnet run --project Mivavia.Formats/example -- PACKAGE.yaml V2-PACKAGE.yaml CONVERTED.yaml
using System;
using Mivavia.Fio;
using Mivavia.Formats.Package;

IFile package = new File();
package.Reader.Read(args[0]);
Manager manager = new Manager(package);
Console.WriteLine(manager.GetAPIVersion() + ": " + manager.GetName() + " " + manager.GetVersion() + " (" + string.Join(", ", manager.GetFiles().Keys) + ")");

IFile old = new File();
old.Reader.Read(args[1]);
new Converter().ConvertV2toV3(old).Writer.Write(args[2]);
Console.WriteLine("converted " + args[1] + " into " + args[2]);
