/*
 * Locates the auxiliary host executables on disk. FindHostsDirectory resolves the root folder;
 * GetHostPath and GetAvailableArchitectures look beneath that root for per-architecture folders.
 * ValidateHostDirectory checks that a given folder holds the host and its libraries. Each lookup
 * calls FindHostsDirectory again, so a changed environment variable takes effect on the next call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Velvavel.Twain.Samples.Shared {
	public static class TwainHostLocator {
		public const string HostExecutableName="Velvavel.Twain.Aux.Host.exe";

		/// <summary>
		/// Search order is VELVAVEL_TWAIN_AUX_HOSTS, then "hosts" beside the app, then
		/// artifacts\hosts in the app folder or any parent. The first match wins, and no match
		/// throws DirectoryNotFoundException.
		/// </summary>
		public static string FindHostsDirectory() {
			string? overridePath=Environment.GetEnvironmentVariable("VELVAVEL_TWAIN_AUX_HOSTS");
			// An override that points at a missing folder is ignored, not treated as an error, and
			// the search continues.
			if(!string.IsNullOrWhiteSpace(overridePath)&&Directory.Exists(overridePath)) {
				return Path.GetFullPath(overridePath);
			}

			string candidate=Path.Combine(AppContext.BaseDirectory, "hosts");
			if(Directory.Exists(candidate)) {
				return candidate;
			}

			// The walk starts at the app folder itself and stops when Parent returns null at the
			// drive root.
			for(var current=new DirectoryInfo(AppContext.BaseDirectory); current!=null; current=current.Parent) {
				candidate=Path.Combine(current.FullName, "artifacts", "hosts");
				if(Directory.Exists(candidate)) {
					return candidate;
				}
			}

			throw new DirectoryNotFoundException("Velvavel.Twain.Aux host directory was not found. Run build\\build-hosts.ps1 or set VELVAVEL_TWAIN_AUX_HOSTS.");
		}

		public static string GetHostPath(string architecture) {
			// Layout is <hosts>\<architecture>\Velvavel.Twain.Aux.Host.exe.
			string hostPath=Path.Combine(FindHostsDirectory(), architecture, HostExecutableName);
			// The architecture string is used as given as the folder name, so "x64" looks in
			// <hosts>\x64.
			if(!File.Exists(hostPath)) {
				throw new FileNotFoundException("Aux host was not found. Run build\\build-hosts.ps1.", hostPath);
			}
			return hostPath;
		}

		public static IReadOnlyList<string> GetAvailableArchitectures() {
			string root=FindHostsDirectory();
			// Only x86 and x64 are checked, in that order. The result is empty when neither folder
			// has the host, but a missing root still throws.
			return new[] { "x86", "x64" }.Where(architecture =>
				File.Exists(Path.Combine(root, architecture, HostExecutableName))).ToArray();
		}

		public static void ValidateHostDirectory(string directory) {
			string[] requiredFiles={
				HostExecutableName,
				"Velvavel.Twain.Aux.dll",
				"Velvavel.Twain.Aux.Contracts.dll",
				"Velvavel.Twain.dll",
				"Velvavel.IoC.dll",
				"Velvavel.Tiff.dll",
			};
			// Files are checked in list order, and the first missing one throws with its full
			// path.
			foreach(string file in requiredFiles) {
				string path=Path.Combine(directory, file);
				if(!File.Exists(path)) {
					throw new FileNotFoundException("Aux host output is incomplete.", path);
				}
			}
		}
	}
}
