/*
 * Routes file-system operations through public static methods of a StardewModdingAPI.ModFiles type
 * when such a type exists, and otherwise through System.IO and Assembly.LoadFrom. Each operation
 * is a delegate bound once, during static initialization, by looking up a method with the same
 * name. The lookup only sees the StardewModdingAPI assembly if it is already loaded in the
 * AppDomain when PackageFiles is first touched. ReadAllLines, GetFiles and GetDirectories are
 * built on the bound delegates, so they follow the same routing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace DalroVel.Shared
{
    internal static class PackageFiles
    {
        public static bool FileExists(string path) => ExistsImpl(path);
        public static bool IsArchivePath(string path) => ArchiveImpl(path);
        public static bool DirectoryExists(string path) => DirectoryImpl(path);
        public static string ReadAllText(string path) => TextImpl(path);
        /// <summary>
        /// Reads through OpenRead instead of a separately bound method, so line splitting follows
        /// StreamReader rules (\n, \r or \r\n) whichever backend supplies the stream. Disposing the
        /// reader also disposes that stream.
        /// </summary>
        public static string[] ReadAllLines(string path)
        {
            var lines = new List<string>();
            using var reader = new StreamReader(OpenRead(path));
            string? line;
            while ((line = reader.ReadLine()) is not null)
                lines.Add(line);
            return lines.ToArray();
        }
        public static byte[] ReadAllBytes(string path) => BytesImpl(path);
        public static Stream OpenRead(string path) => StreamImpl(path);
        public static Assembly LoadAssembly(string path) => AssemblyImpl(path);
        public static IEnumerable<string> EnumerateFiles(string path, string pattern = "*", SearchOption search = SearchOption.TopDirectoryOnly) => FilesImpl(path, pattern, search);
        public static IEnumerable<string> EnumerateDirectories(string path, string pattern = "*", SearchOption search = SearchOption.TopDirectoryOnly) => DirectoriesImpl(path, pattern, search);
        public static string[] GetFiles(string path, string pattern = "*", SearchOption search = SearchOption.TopDirectoryOnly) => EnumerateFiles(path, pattern, search).ToArray();
        public static string[] GetDirectories(string path, string pattern = "*", SearchOption search = SearchOption.TopDirectoryOnly) => EnumerateDirectories(path, pattern, search).ToArray();

        /// <summary>
        /// Resolved once. If no assembly named StardewModdingAPI is loaded, or that assembly lacks
        /// the type, Api is null and every Bind call returns its fallback.
        /// </summary>
        private static readonly Type? Api = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(assembly => assembly.GetName().Name == "StardewModdingAPI")
            ?.GetType("StardewModdingAPI.ModFiles");

        /// <summary>
        /// Only the method name and its public static binding are checked. If the found method's
        /// signature doesn't match T, CreateDelegate throws, and the error surfaces as a
        /// TypeInitializationException on first use of PackageFiles.
        /// </summary>
        private static T Bind<T>(string name, T fallback) where T : class
        {
            var method = Api?.GetMethod(name, BindingFlags.Public | BindingFlags.Static);
            return method is null ? fallback : (T)(object)method.CreateDelegate(typeof(T));
        }

        /// <summary>
        /// These fields must stay below Api because static fields initialize in textual order. Bind
        /// reads Api, and declared above it, Api would still be null, so every fallback would be
        /// chosen silently. Archive detection falls back to always false.
        /// </summary>
        private static readonly Func<string, bool> ArchiveImpl = Bind<Func<string, bool>>("IsArchivePath", _ => false);
        private static readonly Func<string, bool> ExistsImpl = Bind<Func<string, bool>>("FileExists", File.Exists);
        private static readonly Func<string, bool> DirectoryImpl = Bind<Func<string, bool>>("DirectoryExists", Directory.Exists);
        private static readonly Func<string, string> TextImpl = Bind<Func<string, string>>("ReadAllText", File.ReadAllText);
        private static readonly Func<string, byte[]> BytesImpl = Bind<Func<string, byte[]>>("ReadAllBytes", File.ReadAllBytes);
        private static readonly Func<string, Stream> StreamImpl = Bind<Func<string, Stream>>("OpenRead", path => File.OpenRead(path));
        private static readonly Func<string, string, SearchOption, IEnumerable<string>> FilesImpl = Bind<Func<string, string, SearchOption, IEnumerable<string>>>("EnumerateFiles", Directory.EnumerateFiles);
        private static readonly Func<string, string, SearchOption, IEnumerable<string>> DirectoriesImpl = Bind<Func<string, string, SearchOption, IEnumerable<string>>>("EnumerateDirectories", Directory.EnumerateDirectories);
        /// <summary>
        /// The fallback loads the assembly from the given path with Assembly.LoadFrom.
        /// </summary>
        private static readonly Func<string, Assembly> AssemblyImpl = Bind<Func<string, Assembly>>("LoadAssembly", Assembly.LoadFrom);
    }
}
