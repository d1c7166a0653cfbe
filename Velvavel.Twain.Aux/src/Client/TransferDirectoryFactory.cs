/*
 * Creates the directory for transfer files and tries to grant access to the current user and, when
 * different, the host's account. A preferred path is made absolute; without one, a new GUID-named
 * folder under the temp path is used.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Velvavel.Twain.Aux.Client {
    internal static class TransferDirectoryFactory {
        public static String Create(String preferred,String hostSid) {
            String path;
            if(!String.IsNullOrWhiteSpace(preferred)) {
                path=Path.GetFullPath(preferred);
            }
            else {
                path=Path.Combine(Path.GetTempPath(),"Velvavel.Twain.Aux",Guid.NewGuid().ToString("N"));
            }

            Directory.CreateDirectory(path);
            TryApplyAcl(path,hostSid);
            return path;
        }

        /// <summary>
        /// Any failure, such as a missing Windows identity or an invalid hostSid string, is
        /// swallowed, so the caller still gets the path.
        /// </summary>
        private static void TryApplyAcl(String directory,String hostSid) {
            try {
                SecurityIdentifier current=WindowsIdentity.GetCurrent().User;
                if(current==null) {
                    return;
                }

                DirectorySecurity security=new DirectorySecurity();
                security.AddAccessRule(new FileSystemAccessRule(current,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
                // The host account gets Modify rather than FullControl and is skipped when it
                // equals the current user, compared ignoring case.
                if(!String.IsNullOrWhiteSpace(hostSid)&&!String.Equals(hostSid,current.Value,StringComparison.OrdinalIgnoreCase)) {
                    security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(hostSid),FileSystemRights.Modify,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
                }

                new DirectoryInfo(directory).SetAccessControl(security);
            }
            catch {
            }
        }
    }
}
