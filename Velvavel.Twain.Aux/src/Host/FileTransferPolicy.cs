/*
 * Decides where file-mode image transfers are written and remembers each path it hands out so that
 * Cleanup can delete them. The constructor picks the root (the requested root, then the fallback,
 * then a new unique temp folder), creates it, and tries to set its ACL. GetFilePath accepts a
 * caller's path only when it lies under the root with no reparse-point folder in between;
 * otherwise it generates a unique file name in the root. Cleanup deletes the tracked files that
 * still exist and forgets them, but it leaves the directories in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Velvavel.Twain.Aux.Host {
    public sealed class FileTransferPolicy {
        private readonly string _root;
        /// <summary>
        /// Every path returned by GetFilePath; the same path requested twice is tracked once.
        /// </summary>
        private readonly HashSet<string> _created=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public FileTransferPolicy(string requestedRoot,string fallbackRoot,string clientSid=null) {
            string root=!string.IsNullOrWhiteSpace(requestedRoot) ? requestedRoot : fallbackRoot;
            // With no root given, each instance gets its own folder, for example
            // %TEMP%\Velvavel.Twain.Aux\<32 hex digits>.
            _root=string.IsNullOrWhiteSpace(root)
                ? Path.Combine(Path.GetTempPath(),"Velvavel.Twain.Aux",Guid.NewGuid().ToString("N"))
                : Path.GetFullPath(root);
            Directory.CreateDirectory(_root);
            // Failures while setting the ACL are swallowed, so construction still succeeds and the
            // folder keeps its inherited permissions.
            TryApplyAcl(_root,clientSid);
        }
        public string Root=>_root;
        public string GetFilePath(int imageIndex,string requestedPath,string format) {
            string path;
            if(!string.IsNullOrWhiteSpace(requestedPath)) {
                // GetFullPath collapses ".." segments, so a path like "root\..\x.tif" is judged by
                // where it really points.
                path=Path.GetFullPath(requestedPath);
                if(!IsInsideRoot(path)) {
                    path=CreateGeneratedPath(imageIndex,format);
                }
            } else {
                path=CreateGeneratedPath(imageIndex,format);
            }
            string? directory=Path.GetDirectoryName(path);
            if(!string.IsNullOrEmpty(directory)) {
                Directory.CreateDirectory(directory);
            }
            _created.Add(path);
            return path;
        }
        public void Cleanup() {
            // Delete errors are ignored for each file, so one locked file does not stop the rest
            // from being removed.
            foreach(string path in _created) {
                try {
                    if(File.Exists(path)) {
                        File.Delete(path);
                    }
                } catch {
                }
            }
            _created.Clear();
        }
        /// <summary>
        /// Grants full control to the process user and Modify to clientSid when it is a different
        /// account; the inheritance flags carry both rules to files and subfolders created later. A
        /// malformed SID throws, and the catch then skips the whole ACL step.
        /// </summary>
        private static void TryApplyAcl(string directory,string clientSid) {
            try {
                SecurityIdentifier currentUser=WindowsIdentity.GetCurrent().User;
                if(currentUser==null) {
                    return;
                }
                var security=new DirectorySecurity();
                security.AddAccessRule(new FileSystemAccessRule(
                    currentUser,
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));
                if(!string.IsNullOrWhiteSpace(clientSid)&&!string.Equals(clientSid,currentUser.Value,StringComparison.OrdinalIgnoreCase)) {
                    security.AddAccessRule(new FileSystemAccessRule(
                        new SecurityIdentifier(clientSid),
                        FileSystemRights.Modify,
                        InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,
                        PropagationFlags.None,
                        AccessControlType.Allow));
                }
                new DirectoryInfo(directory).SetAccessControl(security);
            } catch {
            }
        }
        private string CreateGeneratedPath(int imageIndex,string format) {
            string extension=GetExtension(format);
            // Example: index 3 with format "tif" gives root\scan-3-<guid>.tif; the GUID keeps
            // repeated indexes from colliding.
            return Path.Combine(_root,"scan-"+imageIndex+"-"+Guid.NewGuid().ToString("N")+extension);
        }
        private bool IsInsideRoot(string path) {
            try {
                // The trailing separator is appended so that "C:\scans2\x.tif" does not count as
                // inside a root of "C:\scans".
                string normalizedRoot=_root.TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar)+
                    Path.DirectorySeparatorChar;
                if(!path.StartsWith(normalizedRoot,StringComparison.OrdinalIgnoreCase)) {
                    return false;
                }
                // Walks up from the file's folder toward the root and rejects any reparse-point
                // folder on the way. A folder that does not exist yet makes GetAttributes throw,
                // so such a path is treated as outside and a generated path is used instead.
                for(string? current=Path.GetDirectoryName(path);
                    !string.IsNullOrEmpty(current);
                    current=Path.GetDirectoryName(current)) {
                    if((File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0) {
                        return false;
                    }
                    if(string.Equals(Path.GetFullPath(current),_root,StringComparison.OrdinalIgnoreCase)) {
                        return true;
                    }
                }
                return true;
            } catch {
                return false;
            }
        }
        private static string GetExtension(string format) {
            if(string.IsNullOrWhiteSpace(format)) {
                return ".img";
            }
            // Matching ignores case: "tif" and "TIFF" both give ".tif", and any unknown format
            // gives ".img".
            switch(format.ToUpperInvariant()) {
                case "BMP": return ".bmp";
                case "TIFF":
                case "TIF": return ".tif";
                case "JPEG":
                case "JPG": return ".jpg";
                case "PNG": return ".png";
                default: return ".img";
            }
        }
    }
}
