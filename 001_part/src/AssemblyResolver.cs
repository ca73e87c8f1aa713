/*
 * Handles assembly resolve requests by loading "Name.dll" from this assembly's folder, taking the
 * name before the first comma, or returning null.
 */
using System;
using System.IO;
using System.Reflection;

internal class AssemblyResolver
{
    public static Assembly ResolveEventHandler(object sender, ResolveEventArgs args)
    {
        string t = new FileInfo(Assembly.GetExecutingAssembly().Location).DirectoryName;
        string path = Path.Combine(t, args.Name.Split(new char[] { ',' })[0] + ".dll");
        return File.Exists(path) ? Assembly.UnsafeLoadFrom(path) : null;
    }
}
