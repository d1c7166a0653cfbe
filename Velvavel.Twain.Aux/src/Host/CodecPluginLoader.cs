/*
 * Loads TIFF compression codecs from plugin DLLs in a folder and registers each one both in the
 * IoC container and in the compression service. Load picks the folder, installs a shared assembly
 * resolver, then scans the DLLs in sorted order and looks in each for public concrete classes that
 * implement ITiffCompressionCodec. Each such class becomes a named singleton, is resolved at once,
 * and is handed to the service. The resolver and its folder set are static and live for the whole
 * process, so every folder passed to any Load call stays searchable for dependencies. A failure in
 * one file either aborts the scan or is traced and skipped, depending on
 * ContinueOnCodecPluginError.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Velvavel.IoC;
using Velvavel.Tiff.Core;
using Velvavel.Twain.Aux.Contracts;
using Velvavel.Twain.Aux.Transfers;

namespace Velvavel.Twain.Aux.Host {
    public static class CodecPluginLoader {
        /// <summary>
        /// Guards ResolverDirectories and _resolverInstalled; the resolve handler takes the same
        /// lock while copying the folder set.
        /// </summary>
        private static readonly object ResolverSync=new object();
        /// <summary>
        /// Every folder ever passed to Load, compared case-insensitively so "C:\Plugins" and
        /// "c:\plugins" count once; entries are never removed.
        /// </summary>
        private static readonly HashSet<string> ResolverDirectories=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set once the AssemblyResolve handler is attached, so later Load calls only add folders
        /// and never attach a second handler.
        /// </summary>
        private static bool _resolverInstalled;

        public static IReadOnlyList<ITiffCompressionCodec> Load(
            ServiceContainer container,
            TiffCompressionService service,
            HostOptions options) {
            if(container==null) {
                throw new ArgumentNullException(nameof(container));
            }
            if(service==null) {
                throw new ArgumentNullException(nameof(service));
            }
            if(options==null) {
                throw new ArgumentNullException(nameof(options));
            }
            // When plugins are disabled the result is empty, and neither the file system nor the
            // resolver is touched.
            if(!options.EnableCodecPlugins) {
                return Array.Empty<ITiffCompressionCodec>();
            }

            // GetFullPath resolves a relative configured path against the current working
            // directory, not the application folder.
            string directory=string.IsNullOrWhiteSpace(options.CodecPluginDirectory)
                ? Path.Combine(AppContext.BaseDirectory,"plugins")
                : Path.GetFullPath(options.CodecPluginDirectory);
            if(!Directory.Exists(directory)) {
                return Array.Empty<ITiffCompressionCodec>();
            }

            // The resolver is in place before any LoadFrom call, so a plugin's dependencies placed
            // beside it can be found while its types load.
            RegisterResolver(directory);
            var loaded=new List<ITiffCompressionCodec>();
            // Sorting makes the load and registration order the same on every run, whatever order
            // the file system lists the files in.
            foreach(string path in Directory.GetFiles(directory,"*.dll").OrderBy(path=>path,StringComparer.OrdinalIgnoreCase)) {
                if(IsHostAssembly(path)) {
                    continue;
                }
                try {
                    Assembly assembly=Assembly.LoadFrom(path);
                    foreach(Type type in GetLoadableTypes(assembly)) {
                        if(!type.IsClass||type.IsAbstract||!type.IsPublic||
                            !typeof(ITiffCompressionCodec).IsAssignableFrom(type)) {
                            continue;
                        }

                        // The assembly-qualified name serves as the registration key, so two codec
                        // types with the same full name in different assemblies get distinct
                        // registrations.
                        string registration=type.AssemblyQualifiedName??type.FullName??type.Name;
                        container.Register(
                            typeof(ITiffCompressionCodec),
                            type,
                            ServiceLifetime.Singleton,
                            registration);
                        // Resolving right after registering builds the singleton inside the try,
                        // so a constructor that throws is handled for this file like a load error.
                        var codec=container.ResolveNamed<ITiffCompressionCodec>(registration);
                        service.Register(codec,options.AllowCodecOverrides);
                        loaded.Add(codec);
                        Trace.TraceInformation(
                            "Velvavel.Twain.Aux: loaded TIFF codec "+type.FullName+" from "+path);
                    }
                } catch(Exception error) {
                    // Codecs from this file that were registered before the error stay registered
                    // and stay in the result list; when errors are not tolerated, later files are
                    // not tried.
                    if(!options.ContinueOnCodecPluginError) {
                        throw new InvalidOperationException(
                            "Failed to load TIFF codec plugin '"+path+"': "+error.Message,
                            error);
                    }
                    Trace.TraceWarning("Velvavel.Twain.Aux: skipped TIFF codec plugin '"+path+"': "+error);
                }
            }
            return loaded;
        }

        /// <summary>
        /// If some types fail to load, the ones that did load are still returned, so a partly
        /// broken assembly can still contribute codecs.
        /// </summary>
        private static IEnumerable<Type> GetLoadableTypes(Assembly assembly) {
            try {
                return assembly.GetTypes();
            } catch(ReflectionTypeLoadException error) {
                return error.Types.Where(type=>type!=null)!;
            }
        }

        /// <summary>
        /// Only the file name is checked, case-insensitively; for example "System.Text.Json.dll"
        /// and "Velvavel.IoC.Extensions.dll" are skipped because of their prefixes.
        /// </summary>
        private static bool IsHostAssembly(string path) {
            string name=Path.GetFileName(path);
            return name.Equals("Velvavel.Tiff.dll",StringComparison.OrdinalIgnoreCase)||
                name.Equals("Velvavel.Twain.dll",StringComparison.OrdinalIgnoreCase)||
                name.Equals("Velvavel.Twain.Aux.dll",StringComparison.OrdinalIgnoreCase)||
                name.Equals("Velvavel.Twain.Aux.Contracts.dll",StringComparison.OrdinalIgnoreCase)||
                name.StartsWith("Velvavel.IoC",StringComparison.OrdinalIgnoreCase)||
                name.StartsWith("System.",StringComparison.OrdinalIgnoreCase)||
                name.StartsWith("Microsoft.",StringComparison.OrdinalIgnoreCase);
        }

        private static void RegisterResolver(string directory) {
            lock(ResolverSync) {
                ResolverDirectories.Add(directory);
                if(_resolverInstalled) {
                    return;
                }
                System.AppDomain.CurrentDomain.AssemblyResolve+=(sender,args)=> {
                    // Only the simple name is used, and the version, culture and key in args.Name
                    // are ignored, so any file named like the simple name is accepted.
                    string? assemblyName=new AssemblyName(args.Name).Name;
                    if(string.IsNullOrWhiteSpace(assemblyName)) {
                        return null;
                    }
                    string fileName=assemblyName+".dll";
                    // Folders are searched in set order, and the first folder with a matching file
                    // name wins. Returning null leaves the load to fail normally. The set is copied
                    // under the lock, because Load may add a folder meanwhile.
                    string[] roots;
                    lock(ResolverSync) {
                        roots=ResolverDirectories.ToArray();
                    }
                    foreach(string root in roots) {
                        string candidate=Path.Combine(root,fileName);
                        if(File.Exists(candidate)) {
                            return Assembly.LoadFrom(candidate);
                        }
                    }
                    return null;
                };
                _resolverInstalled=true;
            }
        }
    }
}
