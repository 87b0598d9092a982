using System;
using System.IO;

namespace RepairFolderPermissions
{
    public class FolderRecurser
    {
        /// <summary>
        /// If true then it will recurse first and process each lowest folder first moving up to the top level.
        /// If false it will process each folder before going to the next level.
        /// </summary>
        public bool RecurseFirst { get; set; }

        private readonly Action<string> _processFileAction;
        private readonly Action<string> _processFolderAction;

        public FolderRecurser(Action<string> processFolderAction) : this(processFolderAction, null)
        {}
        public FolderRecurser(Action<string> processFolderAction, Action<string> processFileAction)
        {
            _processFolderAction = processFolderAction;
            _processFileAction = processFileAction;
        }

        /// <summary>
        /// Each folder is handled once, either before or after its subfolders according to
        /// RecurseFirst. Files are handled after all subfolders, whatever the order. An exception
        /// from an action or an enumeration stops the whole walk.
        /// </summary>
        public void ProcessFolder(string folder)
        {
            if (!RecurseFirst && _processFolderAction != null)
            {
                _processFolderAction(folder);
            }

            // Enumeration happens after a pre-order folder action, so the listing is read once the
            // new owner and rules are in place.
            var folders = Directory.EnumerateDirectories(folder, "*", SearchOption.TopDirectoryOnly);
            foreach (var f in folders)
            {
                ProcessFolder(f);
            }

            if (_processFileAction != null)
            {
                var files = Directory.EnumerateFiles(folder, "*", SearchOption.TopDirectoryOnly);
                foreach(var f in files)
                {
                    _processFileAction(f);
                }
            }
            
            if(RecurseFirst && _processFolderAction != null)
            {
                _processFolderAction(folder);
            }
        }
    }
}
