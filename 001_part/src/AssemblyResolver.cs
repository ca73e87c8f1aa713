using System;
using System.IO;
using System.Reflection;

internal class AssemblyResolver
{
    public static Assembly ResolveEventHandler(object sender, ResolveEventArgs args)
    {
        string t = new FileInfo(Assembly.GetExecutingAssembly().Location).DirectoryName;
        return Assembly.UnsafeLoadFrom(Path.Combine(t, args.Name.Split(new char[] { ',' })[0] + ".dll"));
    }
}
