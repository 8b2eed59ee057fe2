/*
 * Resolves assembly-load failures for the current AppDomain by serving assemblies embedded as
 * manifest resources in the executing assembly. Attach hooks ResolveAssembly onto
 * AppDomain.AssemblyResolve once. Each request then checks a shared cache of names that already
 * failed, then the assemblies already loaded in the domain, then the embedded resources. Resource
 * lookup turns the requested name into a lowercase key and maps it through assemblyNames and
 * symbolNames to a manifest resource name. Resources whose names end in ".compressed" are inflated
 * before their bytes are loaded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;

namespace Costura
{
    internal static class AssemblyLoader
    {
        /// <summary>
        /// Maps a null culture to an empty string, so an absent culture and a neutral culture
        /// compare as equal when names are matched.
        /// </summary>
        private static string CultureToString(CultureInfo culture)
        {
            if (culture == null)
                return string.Empty;

            return culture.Name;
        }

        /// <summary>
        /// Guards nullCache, which ResolveAssembly reads and writes from whatever thread raised the
        /// resolve event.
        /// </summary>
        private static object nullCacheLock = new object();
        /// <summary>
        /// Keys are full requested name strings whose resolution failed once; a hit makes later
        /// requests for the same string return null at once instead of repeating the search.
        /// </summary>
        private static Dictionary<string, bool> nullCache = new Dictionary<string, bool>();
        /// <summary>
        /// Both maps take a lowercase key from GetAssemblyResourceName to a manifest resource name:
        /// assemblyNames to the assembly bytes, symbolNames to its symbol bytes under the same key.
        /// </summary>
        private static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        private static Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        /// <summary>
        /// Matches only on simple name and culture, case-insensitively, so an already loaded
        /// assembly of any version or public key satisfies the request.
        /// </summary>
        private static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var assemblies = currentDomain.GetAssemblies();

            foreach (var assembly in assemblies)
            {
                var assemblyName = assembly.GetName();
                if (String.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) && String.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return assembly;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds the dictionary key: "Foo.Bar" with no or neutral culture gives "foo.bar", and
        /// with culture "de-DE" gives "de-de.foo.bar".
        /// </summary>
        private static string GetAssemblyResourceName(AssemblyName requestedAssemblyName)
        {
            var resourceName = requestedAssemblyName.Name.ToLowerInvariant();
            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                resourceName = (CultureToString(requestedAssemblyName.CultureInfo) + "." + requestedAssemblyName.Name).ToLowerInvariant();
            }
            return resourceName;
        }

        private static void CopyTo(Stream input, Stream output)
        {
            var buffer = new byte[81920];

            int bytesRead;
            while ((bytesRead = input.Read(buffer, 0, buffer.Length)) != 0)
            {
                output.Write(buffer, 0, bytesRead);
            }
        }

        /// <summary>
        /// In the ".compressed" branch the resource is inflated fully into a MemoryStream rewound
        /// to position 0, and the resource and deflate streams are disposed; in both branches the
        /// caller owns and disposes the returned stream.
        /// </summary>
        private static Stream LoadStream(string fullName)
        {
            var executingAssembly = Assembly.GetExecutingAssembly();

            if (fullName.EndsWith(".compressed"))
            {
                using (var resource = executingAssembly.GetManifestResourceStream(fullName))
                using (var deflateStream = new DeflateStream(resource, CompressionMode.Decompress))
                {
                    var memoryStream = new MemoryStream();
                    CopyTo(deflateStream, memoryStream);
                    memoryStream.Position = 0;
                    return memoryStream;
                }
            }

            return executingAssembly.GetManifestResourceStream(fullName);
        }

        private static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            if (resourceNames.TryGetValue(name, out var resourceName))
            {
                return LoadStream(resourceName);
            }

            return null;
        }

        /// <summary>
        /// Sizes the buffer from stream.Length and fills it with a single Read call.
        /// </summary>
        private static byte[] ReadStream(Stream stream)
        {
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        /// <summary>
        /// Returns null when no assembly resource exists for the key; symbols are optional and,
        /// when found under the same key, are loaded together with the assembly bytes.
        /// </summary>
        private static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            var assemblyRawBytes = default(byte[]);
            var resourceName = GetAssemblyResourceName(requestedAssemblyName);

            using (var stream = LoadStream(assemblyNames, resourceName))
            {
                if (stream == null)
                {
                    return null;
                }
                assemblyRawBytes = ReadStream(stream);
            }

            using (var stream = LoadStream(symbolNames, resourceName))
            {
                if (stream != null)
                {
                    var symbolRawBytes = ReadStream(stream);
                    return Assembly.Load(assemblyRawBytes, symbolRawBytes);
                }
            }

            return Assembly.Load(assemblyRawBytes);
        }

        /// <summary>
        /// A null return tells the runtime this handler could not resolve the name; retargetable
        /// names that are not embedded fall back to Assembly.Load with the parsed name.
        /// </summary>
        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            var requestedAssemblyName = new AssemblyName(e.Name);

            lock (nullCacheLock)
            {
                if (nullCache.ContainsKey(e.Name))
                {
                    return null;
                }
            }

            var assembly = ReadExistingAssembly(requestedAssemblyName);
            if (assembly != null)
            {
                return assembly;
            }

            assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, requestedAssemblyName);
            if (assembly == null)
            {
                lock (nullCacheLock)
                {
                    // Recorded before the retargetable fallback runs, so later requests for this
                    // name return null even if that fallback succeeds now.
                    nullCache[e.Name] = true;
                }

                if ((requestedAssemblyName.Flags & AssemblyNameFlags.Retargetable) != 0)
                {
                    assembly = Assembly.Load(requestedAssemblyName);
                }
            }

            return assembly;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Should not throw any exceptions into host as it can crash the CLR.")]
        public static void Attach(bool subscribe)
        {
            // Exchange stores 1 and returns the previous value, so only the first call goes on;
            // this holds even when that first call passes subscribe false, after which no later
            // call subscribes.
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }

            if (subscribe)
            {
                var currentDomain = AppDomain.CurrentDomain;
                currentDomain.AssemblyResolve += AssemblyLoader.ResolveAssembly;
            }
        }

        private static int isAttached;
    }
}
