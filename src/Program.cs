/*
 * Command-line entry point that makes a given account the owner of a folder tree, with full
 * control on every folder and file in it. Main requires exactly two arguments, runs
 * UpdatePermissions and maps the outcome to an exit code: 1 for bad usage, 2 for any exception and
 * 3 when the helper reports failure. UpdatePermissions enables the ownership and restore
 * privileges, configures a PermissionHelper with inheritance on and one full-control rule each for
 * folders and files, then applies it.
 */
using System;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using ProcessPrivileges;

namespace RepairFolderPermissions
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: RepairFolderPermissions.exe <Username> <Path>");
                // Environment.Exit ends the process here, so the argument reads below never run
                // with the wrong count.
                Environment.Exit(1);
            }

            string username = args[0];
            string folder = args[1];
            bool status = false;

            try
            {
                status = UpdatePermissions(folder, username);
            }
            catch (Exception e)
            {
                // Any exception from enabling privileges or changing permissions stops the run
                // here; the exit code is set and the method returns instead of rethrowing.
                Log(e.ToString());
                Environment.ExitCode = 2;
                return;
            }

            if (!status)
            {
                Log("It looks like there was a problem changing the permissions");
                Environment.ExitCode = 3;
            }
        }

        private static bool UpdatePermissions(string folder, string username)
        {
            Log("Starting reparing permissions");
            Process currentProcess = Process.GetCurrentProcess();
            bool applied;
            // The TakeOwnership and Restore privileges are enabled only within this block, so
            // every permission change must happen inside it.
            using (PrivilegeEnabler privilegeEnabler = new PrivilegeEnabler(currentProcess, Privilege.TakeOwnership, Privilege.Restore))
            {
                PermissionHelper helper = new PermissionHelper(username);
                helper.LogAction = Log;

                // With inheritance on, the helper handles each folder before its contents and
                // leaves items unprotected, so the folder rule below reaches files and subfolders.
                helper.PermissionIneritance = true;
                // Have to use this identity instead of CREATOR OWNER because we have to provide a specific user to inherit from
                var identity = new NTAccount(username);

                // The entry grants full control on the folder itself and is passed down to its
                // subfolders and files.
                var folderAccessRule = new FileSystemAccessRule(identity,
                                     FileSystemRights.FullControl,
                                     InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                                     PropagationFlags.None,
                                     AccessControlType.Allow);
                helper.AdditionalFolderAccessRules.Add(folderAccessRule);

                // Files cannot pass rules on, so this rule carries no inheritance flags and
                // applies to the file alone.
                var fileAccessRule = new FileSystemAccessRule(identity,
                                     FileSystemRights.FullControl,
                                     InheritanceFlags.None,
                                     PropagationFlags.None,
                                     AccessControlType.Allow);
                helper.AdditionalFileAccessRules.Add(fileAccessRule);
                
                applied = helper.ApplyPermissions(folder);
            }
            Log("Finished reparing permissions");
            return applied;
        }

        private static void Log(string message)
        {
            Console.WriteLine(message);
        }

        private static void Log(string message, params object[] values)
        {
            Console.WriteLine(message, values);
        }
    }
}
