/*
 * Grants the Everyone group access to a directory, and builds new file paths from an existing
 * path's directory, name and extension.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace EvriTia
{
    public class FileManagement
    {
        public static void GrantAccessToEveryone(string fullPath)
        {
            DirectoryInfo dInfo = new DirectoryInfo(fullPath);
            DirectorySecurity dSecurity = dInfo.GetAccessControl();
            // The rule covers the directory and is inherited by its files and subfolders;
            // NoPropagateInherit stops inheritance beyond those direct children.
            dSecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.FullControl, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
            dInfo.SetAccessControl(dSecurity);
        }

        public static string AddToEndOfFileName(string fullFileName, string stringToAppend)
        {
            // Appending "_old" to logs/app.txt gives logs/app_old.txt; a bare file name gets a
            // leading separator because its directory part is empty.
            return Path.GetDirectoryName(fullFileName) + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(fullFileName) + stringToAppend + Path.GetExtension(fullFileName);
        }

        public static string ReplaceExtension(string fullFileName, string newExtension)
        {
            // The dot is added here, so newExtension should be given without one.
            return Path.GetDirectoryName(fullFileName) + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(fullFileName) + "." + newExtension;
        }

    }
}
