/*
 * Loads WebView2 from resources embedded in the executable. An AssemblyResolve handler serves the
 * managed assemblies. The native loader is copied into a versioned folder under Storage.Folder,
 * and that folder is added to the DLL search path. Setup has to be hooked before the runtime first
 * resolves a WebView2 assembly.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace VelsaFen;
internal static class WebBootstrap
{
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)] private static extern bool SetDllDirectory(string path);
    internal static void Setup()
    {
        AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender,ResolveEventArgs e)
        {
            string name=new AssemblyName(e.Name).Name;
            // Returning null leaves every other assembly to normal resolution.
            if(name!="Microsoft.Web.WebView2.Core"&&name!="Microsoft.Web.WebView2.WinForms")return null;
            return Assembly.Load(Bytes(name+".dll"));
        };
    }
    internal static byte[] Bytes(string name)
    {
        using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        {
            // A missing resource raises FileNotFoundException carrying the resource name.
            if(stream==null)throw new FileNotFoundException(name);
            using(MemoryStream buffer=new MemoryStream()){stream.CopyTo(buffer);return buffer.ToArray();}
        }
    }
    internal static void Prepare()
    {
        string folder=Path.Combine(Storage.Folder,"web-runtime","1.0.3537.50");
        Directory.CreateDirectory(folder);UpdateInstaller.NoReparsePoints(folder);
        string path=Path.Combine(folder,"WebView2Loader.dll");byte[] embedded=Bytes("WebView2Loader.dll");
        // The loader file is rewritten only when it is absent or when its SHA-256 differs from
        // that of the embedded copy.
        using(SHA256 sha=SHA256.Create())
            if(!File.Exists(path)||Convert.ToBase64String(sha.ComputeHash(File.ReadAllBytes(path)))!=Convert.ToBase64String(sha.ComputeHash(embedded)))
                File.WriteAllBytes(path,embedded);
        // SetDllDirectory returns false on failure, and that becomes an IOException.
        if(!SetDllDirectory(folder))throw new IOException("WebView2 loader unavailable");
    }
}
