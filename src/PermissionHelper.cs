/*
 * Resets ownership and access control lists on a directory tree so that one account owns every
 * folder and file beneath a root and holds the configured access rules. ApplyPermissions walks the
 * tree with a FolderRecurser and hands it ProcessFolderAction and ProcessFileAction as callbacks.
 * Both callbacks run the same sequence: take ownership, clear explicit rules, add the configured
 * ones and set inheritance protection. The rule lists and the inheritance flag must be set before
 * ApplyPermissions runs, because each callback reads them for every item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace RepairFolderPermissions
{
    public class PermissionHelper
    {
        public Action<string> LogAction { get; set; }
        /// <summary>
        /// When true, each folder and file is left unprotected so inheritable rules from its parent
        /// flow into it; when false, each is protected and its inherited rules are dropped.
        /// </summary>
        public bool PermissionIneritance { get; set; }
        /// <summary>
        /// Only the getter is public, so callers add rules to the existing list rather than
        /// replacing it; every processed folder receives these rules.
        /// </summary>
        public IList<FileSystemAccessRule> AdditionalFolderAccessRules
        {
            get { return _additionalFolderAccessRules; }
            private set { _additionalFolderAccessRules = value; }
        }
        public IList<FileSystemAccessRule> AdditionalFileAccessRules
        {
            get { return _additionalFileAccessRules; }
            private set { _additionalFileAccessRules = value; }
        }

        private readonly IdentityReference _owner;
        private IList<FileSystemAccessRule> _additionalFolderAccessRules = new List<FileSystemAccessRule>();
        private IList<FileSystemAccessRule> _additionalFileAccessRules = new List<FileSystemAccessRule>();
        /// <summary>
        /// Reset to false at the start of each ApplyPermissions call and returned negated as its
        /// result.
        /// </summary>
        private bool _hadErrors;

        public PermissionHelper(string username)
        {
            _owner = new NTAccount(username);
        }

        public bool ApplyPermissions(string folder)
        {
            _hadErrors = false;

            // A missing root returns false before any item is touched.
            if (!Directory.Exists(folder))
            {
                return false;
            }

            // Within a folder, subfolders are visited before that folder's files in either mode.
            // For a root A holding subfolder B and file f, RecurseFirst false gives the order A,
            // B, f, and true gives B, f, A.
            var recurser = new FolderRecurser(ProcessFolderAction, ProcessFileAction);
            if (PermissionIneritance)
            {
                //If were inheritance then we need to set the top folder first, then the files and bottom folders will get changed by that inheritance
                Log("Setting recursion strategy: Recurse after changing permissions");
                recurser.RecurseFirst = false;
            }
            else
            {
                //Otherwise we need to recurse into the bottom folders and set the bottom folders and files, then we move up
                Log("Setting recursion strategy: Recurse before changing permissions");
                recurser.RecurseFirst = true;
            }

            recurser.ProcessFolder(folder);

            return !_hadErrors;
        }

        private void ProcessFileAction(string file)
        {
            Log("Processing " + file);
            // A fresh FileSecurity carrying only the owner is written first, so the account
            // already owns the file when its existing security is read and rewritten below.
            var fileSecurity = new FileSecurity();
            fileSecurity.SetOwner(_owner);
            File.SetAccessControl(file, fileSecurity);

            var fileInfo = new FileInfo(file);
            fileSecurity = fileInfo.GetAccessControl();
            Log("Setting owner " + _owner.Value);
            fileSecurity.SetOwner(_owner);

            // Only explicit rules are collected, because the first flag includes explicit rules
            // and the second excludes inherited ones; inherited rules are left to the protection
            // setting further down.
            var rules = fileSecurity.GetAccessRules(true, false, typeof(SecurityIdentifier));
            if (rules.Count > 0)
            {
                Log("Removing {0} access rules", rules.Count);
                foreach (FileSystemAccessRule rule in rules)
                {
                    fileSecurity.RemoveAccessRule(rule);
                }
            }

            if (_additionalFileAccessRules.Count > 0)
            {
                Log("Adding {0} access rules", _additionalFileAccessRules.Count);
                foreach (var rule in _additionalFileAccessRules)
                {
                    fileSecurity.AddAccessRule(rule);
                }
            }

            Log("Setting inheritance to " + PermissionIneritance);
            // isProtected is the negation of PermissionIneritance. With true, the item takes its
            // parent's inheritable rules; with false, it is protected, and preserveInheritance
            // false discards inherited rules instead of copying them in as explicit ones.
            fileSecurity.SetAccessRuleProtection(!PermissionIneritance, false);

            // Owner, rule and protection changes exist only on the in-memory object until this
            // call writes them to the file.
            fileInfo.SetAccessControl(fileSecurity);
        }

        /// <summary>
        /// Runs the same sequence as ProcessFileAction on a directory, using the folder rule list
        /// instead of the file list.
        /// </summary>
        private void ProcessFolderAction(string folder)
        {
            Log("Processing " + folder);
            var directorySecurity = new DirectorySecurity();
            directorySecurity.SetOwner(_owner);
            Directory.SetAccessControl(folder, directorySecurity);

            var directoryInfo = new DirectoryInfo(folder);
            directorySecurity = directoryInfo.GetAccessControl();
            Log("Setting owner " + _owner.Value);
            directorySecurity.SetOwner(_owner);

            var rules = directorySecurity.GetAccessRules(true, false, typeof(SecurityIdentifier));
            if (rules.Count > 0)
            {
                Log("Removing {0} access rules", rules.Count);
                foreach (FileSystemAccessRule rule in rules)
                {
                    directorySecurity.RemoveAccessRule(rule);
                }
            }

            if (_additionalFolderAccessRules.Count > 0)
            {
                Log("Adding {0} access rules", _additionalFolderAccessRules.Count);
                foreach (var rule in _additionalFolderAccessRules)
                {
                    directorySecurity.AddAccessRule(rule);
                }
            }

            Log("Setting inheritance to " + PermissionIneritance);
            directorySecurity.SetAccessRuleProtection(!PermissionIneritance, false);

            directoryInfo.SetAccessControl(directorySecurity);
        }

        private void Log(string message)
        {
            if(LogAction != null)
            {
                LogAction(message);
            }
        }

        /// <summary>
        /// The message is formatted with string.Format only when a log action is set.
        /// </summary>
        private void Log(string message, params object[] formatObjects)
        {
            if (LogAction != null)
            {
                LogAction(string.Format(message, formatObjects));
            }
        }
    }
}
