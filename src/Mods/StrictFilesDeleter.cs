using System.Collections.Generic;
using System.IO;
using System.Linq;
using Communication;
using Communication.Enums;

namespace LantaDor.Mods
{
    /// <summary>
    /// Deletes folders and files under INSTALLABLE_MOD folders that are not listed in the mod
    /// content. Names are compared in lower case.
    /// </summary>
    internal class StrictFilesDeleter : PipelineProcessor<object, object>
    {
        private string path;
        private ModContent modContent;
        private HashSet<string> gameFolders = new HashSet<string>();
        private HashSet<string> gameFiles = new HashSet<string>();

        public StrictFilesDeleter(ModContent modContent, string path)
        {
            Name = "DeleteExtraFiles";
            this.modContent = modContent;
            this.path = path;

            foreach (var folder in modContent.folders)
                gameFolders.Add(folder.Key.ToLower());

            foreach (var file in modContent.files)
                gameFiles.Add(file.Key.ToLower());
        }

        /// <summary>
        /// Every worker thread would repeat the whole job, and ModInstaller runs this stage with
        /// one thread.
        /// </summary>
        protected override void RunInternal()
        {
            var modFolders = modContent.folders
                .Where(x => x.Value == FolderType.INSTALLABLE_MOD)
                .Select(x => x.Key)
                .ToArray();
            // Two passes per mod folder, one for folders and one for files, hence the factor of
            // two.
            totalCount = modFolders.Length * 2;

            for (int i = 0; i < modFolders.Length; i++)
            {
                curCount++;
                if (!Directory.Exists(path + "\\" + modFolders[i]))
                    continue;

                // Directory.Exists is needed because an earlier recursive delete may already have
                // removed a folder that is still in this list.
                foreach (var folder in Directory.GetDirectories(path + "\\" + modFolders[i], "*.*", SearchOption.AllDirectories))
                {
                    // Strips the root and its separator: with root "C:\G", "C:\G\Mod\X" becomes
                    // "mod\x".
                    if (!gameFolders.Contains(folder.Substring(path.Length + 1).ToLower()) && Directory.Exists(folder))
                    {
                        Operation = folder;
                        Directory.Delete(folder, true);
                    }
                }
            }

            // Files are handled after folders, so files inside removed folders are no longer
            // listed.
            for (int i = 0; i < modFolders.Length; i++)
            {
                curCount++;
                if (!Directory.Exists(path + "\\" + modFolders[i]))
                    continue;

                foreach (var file in Directory.GetFiles(path + "\\" + modFolders[i], "*.*", SearchOption.AllDirectories))
                {
                    if (!gameFiles.Contains(file.Substring(path.Length + 1).ToLower()))
                    {
                        Operation = file;
                        File.Delete(file);
                    }
                }
            }
        }
    }
}
