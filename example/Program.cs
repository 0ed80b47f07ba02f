/*
 * Does the IDE host's part on files on disk, with the stand-ins from stubs/: resolves a markup
 * file's code-behind and reads a location in its text through TextBuffer.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio.DesignTools.Xaml.LanguageService;
using Microsoft.VisualStudio.DesignTools.XamlDesignerHost.Code;
using Stubs;

if (args.Length < 3)
{
    Console.WriteLine("usage: dotnet run --project example -- <project folder> <markup file> <offset>");
    return 1;
}

// A file named like X.xaml.cs or X.xaml.g.cs is a child of X.xaml, which the order adds first.
var project = new HostProject(Path.GetFullPath(args[0]), ".cs");
foreach (var file in Directory.GetFiles(Path.GetFullPath(args[0]), "*", SearchOption.AllDirectories).Order())
{
    int end = file.LastIndexOf(".xaml.", StringComparison.OrdinalIgnoreCase);
    project.AddItem(file, end > 0 ? project.FindItem(file.Substring(0, end + 5)) : null);
}

var info = CodeBehindResolver.CreateDefault(new[] { ".cs", ".vb" }).GetCodeBehindInfo(project.FindItem(args[1]));
Console.WriteLine("code-behind: " + (info?.DeclarationItem.Path ?? "none"));

using var buffer = new TextBuffer(new HostTextBuffer(File.ReadAllText(args[1]), false, null));
var location = buffer.GetLocation(int.Parse(args[2]));
Console.WriteLine($"length: {buffer.Length}, line: {location.Line}, column: {location.Column}");
return 0;
